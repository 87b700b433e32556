// Stands in for the UnrealByte EasyJira asset (namespace UnrealByte.EasyJira), which the game only names in `using` lines.
namespace UnrealByte.EasyJira
{
    /// <summary>
    /// Placeholder so that `using UnrealByte.EasyJira;` binds. No game file uses a type from this
    /// namespace (the HUD's BugReportCatcher is looked up in the game's own namespaces).
    /// </summary>
    public static class EasyJiraPlaceholder
    {
    }
}
