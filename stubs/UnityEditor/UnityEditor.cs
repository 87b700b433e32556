// Stands in for namespace UnityEditor: one placeholder type, so that a `using UnityEditor;` line binds (the game uses nothing from it).
namespace UnityEditor
{
    /// <summary>Placeholder: the editor API does not exist outside the Unity editor.</summary>
    public static class EditorPlaceholder { }
}
