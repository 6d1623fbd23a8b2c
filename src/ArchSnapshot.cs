/*
 * An immutable copy of an arch's position, horizontal opening axis, display name and unique id,
 * taken at one moment. A default value has zero vectors, a null name and id 0.
 */
using UnityEngine;

namespace AskaTeleportation
{
    internal readonly struct ArchSnapshot
    {
        internal ArchSnapshot(Vector3 position, Vector3 openingAxis, string name, int uniqueId)
        {
            Position = position;
            OpeningAxis = openingAxis;
            Name = name;
            UniqueId = uniqueId;
        }

        internal Vector3 Position { get; }

        internal Vector3 OpeningAxis { get; }

        internal string Name { get; }

        internal int UniqueId { get; }
    }
}
