/*
 * Pre-fight screen that shows both groups' entities in two grids and one heading for the challenge
 * type. It also lets the main player pick auto or manual resolution; everyone else only gets a
 * close button. infoData must be assigned before OnStart, because OnStart runs UpdateScreen, which
 * reads it at once. Hovering a grid item raises the global rollover events, which this screen
 * turns into entity tooltips.
 */
using Thea2;
using UnityEngine;
using UnityEngine.UI;
using Thea2.Common;
using System.Collections.Generic;
using PrinoVio;
using Thea2.General;
using DBDef;

namespace Thea2.Client
{
    public class FightInfo : ScreenBase
    {
        public GridItemManager gridA;
        public GridItemManager gridB;

        public GameObject headingPhysical;
        public GameObject headingMental;
        public GameObject headingSpiritual;

        public NOPreFightGroupsInfo infoData;
        /// <summary>
        /// Adds the rollover component to both grids and registers the two listeners before
        /// UpdateScreen fills the grids, so hovers on the new items are already handled.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();
            gridA.AddComponent<GICRollOverOut>();
            gridB.AddComponent<GICRollOverOut>();

            MHEventSystem.RegisterListener(EventNames.ItemRollOver, ItemRollOver, this);
            MHEventSystem.RegisterListener(EventNames.ItemRollOut, ItemRollOut, this);

            UpdateScreen();
        }
        /// <summary>
        /// Buttons are matched by GameObject name, so renaming them in the scene breaks this
        /// switch; any other name returns false.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {
            bool r = base.ButtonClick(s);

            switch (s.name)
            {
                case "ButtonAutofight":
                    {
                        List<Multitype<int,int>> combat = null;
                        // The fight is computed locally: the int result and the list of int pairs
                        // go to the autoresolve popup, which opens over this screen without
                        // closing it.
                        int result = infoData.CalculateAutoFight(out combat);
                        PopupAutoresolve pr = UIManager.Open<PopupAutoresolve>(UIManager.Layer.Popup, this);
                        pr.SetData(result, combat);
                    }
                    break;
                case "ButtonNormalFight":
                    UIManager.Close(this);
                    // Choosing the normal fight closes the screen and tells the server to resolve
                    // the fight manually.
                    PhotonManager.SendToServer(new NOCSFightInfoResponse() { manualResolve = true });
                    break;
                case "ButtonContinue":
                    UIManager.Close(this);
                    break;
                default:
                    r = false;
                    break;
            }
            return r;
        }
        void UpdateScreen()
        {
            // Only the player whose ID matches mainPlayer gets the two choice buttons; other
            // players see only Continue.
            bool myTurn = (infoData.mainPlayer == RootNetworkManager.GetMyPlayerID());
            this.GetSelectable<Button>("ButtonAutofight").gameObject.SetActive(myTurn);
            this.GetSelectable<Button>("ButtonNormalFight").gameObject.SetActive(myTurn);
            this.GetSelectable<Button>("ButtonContinue").gameObject.SetActive(myTurn == false);

            // The display mode is set before the grids are filled.
            gridA.SetMode(DynamicItem.MODE.InventoryEntityDisplay);
            gridB.SetMode(DynamicItem.MODE.InventoryEntityDisplay);

            gridA.UpdateGrid(infoData.groupA.GetEntities());
            gridB.UpdateGrid(infoData.groupB.GetEntities());

            // Exactly one heading is shown for the three known challenge types; any other value
            // leaves the headings as they were.
            switch (infoData.cType)
            {
                case EChallengeType.TypePhysical:
                    headingPhysical.SetActive(true);
                    headingMental.SetActive(false);
                    headingSpiritual.SetActive(false);
                    break;
                case EChallengeType.TypeMental:
                    headingPhysical.SetActive(false);
                    headingMental.SetActive(true);
                    headingSpiritual.SetActive(false);
                    break;
                case EChallengeType.TypeSpirit:
                    headingPhysical.SetActive(false);
                    headingMental.SetActive(false);
                    headingSpiritual.SetActive(true);
                    break;
            }
        }
        void ItemRollOver(object source, object data)
        {
            // Only sources that are GICRollOverOut components holding a ClientEntity show a
            // tooltip; anything else is ignored.
            GICRollOverOut item = source as GICRollOverOut;
            if (item != null)
            {
                Common.ClientEntity ce = item.instanceData as Common.ClientEntity;
                if (ce != null)
                    TopLayer.ShowClientEntityInfo(ce, item.gameObject);
            }
        }
        void ItemRollOut(object source, object data)
        {
            GICRollOverOut item = source as GICRollOverOut;
            if (item != null)
            {
                TopLayer.CloseTooltip(true);
            }
        }
    }
}
