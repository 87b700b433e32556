// Stands in for ExitGames.Client.Photon.SupportClass (Photon3Unity3D.dll); the game only names it in `using` aliases.
namespace ExitGames.Client.Photon
{
    /// <summary>Photon's helper class. The game binds it only as an alias target, so it has no members.</summary>
    public class SupportClass
    {
    }
}
