// Stands in for third-party namespaces the game names only in `using` lines (BetterUI, Highlighting System, Master Server Toolkit, Prime31, UDB, AssetBundles); one empty public type each so the lines bind.
namespace TheraBytes.BetterUi
{
    /// <summary>Placeholder: only Thea2/Client/Recipe.cs names this namespace, in a `using` line.</summary>
    public static class BetterUiPlaceholder
    {
    }
}

namespace HighlightingSystem
{
    /// <summary>Placeholder: only Thea2/Client/CGDynamicItem.cs names this namespace, in a `using` line.</summary>
    public static class HighlightingSystemPlaceholder
    {
    }
}

namespace MasterServerToolkit.Networking
{
    /// <summary>Placeholder: only Thea2/Common/ClientServerOtherOrders.cs names this namespace, in a `using` line.</summary>
    public static class MasterServerToolkitPlaceholder
    {
    }
}

namespace Prime31
{
    /// <summary>Placeholder: only Thea2/Client/DragDropItem.cs names this namespace, in a `using` line.</summary>
    public static class Prime31Placeholder
    {
    }
}

namespace UDB
{
    /// <summary>Placeholder: only Thea2/Common/SaveManager.cs names this namespace, in a `using` line.</summary>
    public static class UDBPlaceholder
    {
    }
}

namespace AssetBundles
{
    /// <summary>Placeholder: only Thea2/Client/DragDropItem.cs names this namespace, in a `using` line.</summary>
    public static class AssetBundlesPlaceholder
    {
    }
}
