namespace Thea2.Client
{
    /// <summary>
    /// Marks the tutorial popups. UIManager.IsTopForInput looks through screens carrying it, so a
    /// screen below a tutorial still counts as on top for keyboard input.
    /// </summary>
    public interface ITutorials
    {
    }
}
