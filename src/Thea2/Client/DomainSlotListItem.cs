namespace Thea2.Client
{
    /// <summary>
    /// Deity domain slot row: an icon and a label, as BasicListItem.
    /// </summary>
    public class DomainSlotListItem : BasicListItem
    {
    }
}
