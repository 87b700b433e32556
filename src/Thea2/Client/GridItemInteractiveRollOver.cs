using UnityEngine;
using UnityEngine.EventSystems;
using PrinoVio;

namespace Thea2.Client
{
    /// <summary>
    /// Hover on a grid slot, broadcast as GridItemInteractiveEnter / GridItemInteractiveExit with
    /// this component as sender and the owning GridItemManager as data. The slot's entry is
    /// itemDisplaySource; the grid sets it when it fills the slot.
    /// </summary>
    public class GridItemInteractiveRollOver : GridItemComponent, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// The entry the slot shows (a ClientEntity, CraftingRecipe, Trait, ...).
        /// </summary>
        public object itemDisplaySource
        {
            get { return instanceData; }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            MHEventSystem.TriggerEvent(EventNames.GridItemInteractiveEnter, this, manager);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            MHEventSystem.TriggerEvent(EventNames.GridItemInteractiveExit, this, manager);
        }
    }
}
