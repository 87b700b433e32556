// Stands in for namespace UnityEngine.UI.Extensions: one placeholder type, so that its `using` lines bind (the game uses nothing from it).
namespace UnityEngine.UI.Extensions
{
    /// <summary>Placeholder for the UI extensions package.</summary>
    public static class ExtensionsPlaceholder { }
}
