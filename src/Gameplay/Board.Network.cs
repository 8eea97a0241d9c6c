using Unity.Netcode;

namespace Gameplay
{
    public partial class Board
    {
        /// <summary>
        /// A peer that does not own the board asks the server to store its dragged tile's position.
        /// </summary>
        [ServerRpc]
        private void TransmitTileState_ServerRpc(TileNetworkData data)
        {
            tileData.Value = data;
        }

        [ServerRpc]
        private void TransmitMeepleState_ServerRpc(MeepleNetworkData data)
        {
            meepleData.Value = data;
        }
    }
}
