/*
 * Defines the serialized shape of the portals file: a format version, a session id, the last
 * travel endpoints and the list of attunement records.
 */
using System.Collections.Generic;

namespace AskaTeleportation
{
    public sealed class RegistryFile
    {
        public int Version { get; set; } = 1;
        public string SessionId { get; set; }

        /// <summary>
        /// AttunedOrder of a portal record.
        /// </summary>
        public int LastTravelledTo { get; set; }

        public int LastCameFrom { get; set; }

        public List<PortalRecord> Portals { get; set; } = new List<PortalRecord>();
    }
}
