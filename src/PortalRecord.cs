namespace AskaTeleportation
{
    // One arch attunement, as stored in the portals file.
    public sealed class PortalRecord
    {
        public string Name { get; set; }

        /// <summary>
        /// Identifies the arch this record belongs to.
        /// </summary>
        public int UniqueId { get; set; }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        /// <summary>
        /// Horizontal facing of the arch, with no vertical part.
        /// </summary>
        public float ForwardX { get; set; }
        public float ForwardZ { get; set; }

        public string Island { get; set; }

        // Order of attunement. Seeds the default name and breaks ties in the picker.
        public int AttunedOrder { get; set; }

        /// <summary>
        /// AttunedOrder of the portal this one leads to; 0 while it has no destination.
        /// </summary>
        public int DestinationOrder { get; set; }
    }
}
