// Stands in for ExitGames.Client.Photon.PhotonPeer (Photon3Unity3D.dll): the low-level peer PUN's NetworkingPeer derives from.
namespace ExitGames.Client.Photon
{
    /// <summary>
    /// The connection settings of a Photon peer. PUN's NetworkingPeer (compiled with the game)
    /// derives from it and overrides <see cref="DispatchIncomingCommands"/>.
    /// </summary>
    public class PhotonPeer
    {
        /// <summary>Milliseconds without an answer before the connection counts as lost (Photon's default is 10000).</summary>
        public int DisconnectTimeout { get; set; }

        public PhotonPeer()
        {
            DisconnectTimeout = 10000;
        }

        /// <summary>
        /// Hands what has arrived to the application, on the calling (main) thread. Returns true
        /// if anything was dispatched. The base peer has no connection, so nothing arrives.
        /// </summary>
        public virtual bool DispatchIncomingCommands()
        {
            return false;
        }
    }
}
