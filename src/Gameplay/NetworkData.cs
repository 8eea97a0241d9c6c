using UnityEngine;

namespace Gameplay {
    /// <summary>
    /// Position of the tile being dragged, shared through the Board's network variable.
    /// </summary>
    public struct TileNetworkData {
        public Vector3 Position;
    }

    /// <summary>
    /// Position of the meeple being dragged, shared through the Board's network variable.
    /// </summary>
    public struct MeepleNetworkData {
        public Vector3 Position;
    }
}
