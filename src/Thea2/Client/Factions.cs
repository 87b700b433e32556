/*
 * Shows the player's standing with each faction. PreStart registers for the server's loyalty
 * reply, sends the request and yields until the reply arrives. OnStart then binds FactionItem as
 * the grid renderer and UpdateFactions as its refresh, and fills the grid once. Factions with a
 * zero value are left out. Each row gets a hostile, neutral or friendly label, a color and one of
 * two sliders, chosen by the standing value.
 */
using Thea2.Client;
using DBDef;
using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Thea2.General;

namespace Thea2.Client
{
    public class Factions : ScreenBase
    {
        public Button btClose;
        public GridItemManager factionsGrid;
        public GameObject pageControls;

        NOLoyaltyStatus loyalty;

        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            // The listener is registered before the request is sent, so a fast reply is still
            // caught.
            MHEventSystem.RegisterListener<NOLoyaltyStatus>(LoyaltyReceived, this);
            PhotonManager.SendToServer(new Common.NOCSRequestLoyalty());

            // PreStart doesn't complete until LoyaltyReceived has stored a non-null status, so
            // UpdateFactions can read loyalty without a null check.
            while(loyalty==null)
                yield return null;
        }

        private void LoyaltyReceived(object sender, object e)
        {
            // The payload comes in as the sender; a sender of any other type leaves loyalty null
            // and the wait above continues.
            loyalty = sender as NOLoyaltyStatus;
        }

        public override void OnStart()
        {
            base.OnStart();

            InitializeScreen();
        }

        void InitializeScreen()
        {
            factionsGrid.CustomDynamicItem(FactionItem, UpdateFactions);
            UpdateFactions();
        }

        void FactionItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            Multitype<DBReference<Tag>, FInt> faction = source as Multitype<DBReference<Tag>, FInt>;
            FactionListItem fli = item.GetComponent<FactionListItem>();

            fli.factionIcon.texture = AssetManager.GetTexture(faction.t0);
            fli.factionName.text = Localization.Get(faction.t0.Get().descriptionInfo.name);
            

            // Standing bands are: below 1 hostile, 1 to 49 neutral, 50 and up friendly. For
            // example, -20 puts 20 on the negative slider and 0 on the positive one, and 30 shows
            // "(30)" in grey on the positive slider.
            int l = faction.t1.ToInt();

            if (l < 1)
            {
                fli.factionStanding.text = Localization.Get("UI_FACTION_HOSTILE") + " (" + l + ")";
                fli.factionStanding.faceColor = new Color32(255, 115, 69, 255);
                fli.negativeSlider.value = -1* l;
                fli.positiveSlider.value = 0;
            }
            else if (l >= 1 && l <= 49)
            {
                fli.factionStanding.text = Localization.Get("UI_FACTION_NEUTRAL") + " (" + l + ")";
                fli.factionStanding.faceColor = new Color32(198, 198, 198, 255);
                fli.negativeSlider.value = 0;
                fli.positiveSlider.value = l;
            }
            else if (l >= 50)
            {
                fli.factionStanding.text = Localization.Get("UI_FACTION_FRIENDLY") + " (" + l + ")";
                fli.factionStanding.faceColor = new Color32(79, 190, 0, 255);
                fli.negativeSlider.value = 0;
                fli.positiveSlider.value = l;
            }
        }
        void UpdateFactions()
        {
            // Entries with a zero standing are dropped, so a zero never reaches the hostile branch
            // above.
            List<Multitype<DBReference<Tag>, FInt>> filtered = loyalty.loyalty.FindAll(o => o.t1 != 0);
            factionsGrid.UpdateGrid<Multitype<DBReference<Tag>, FInt>>(filtered);
        }

        protected override bool ButtonClick(Selectable s)
        {
            // Once the base doesn't consume the click, this screen reports every click as handled,
            // whether or not it was the close button.
            if (base.ButtonClick(s)) { return true; }

            if (s == btClose)
            {
                UIManager.Close(this);
            }
            return true;
        }
    }
}
