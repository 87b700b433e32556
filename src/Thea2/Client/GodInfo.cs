/*
 * Shows the local player's god with its icon, name, domains and chosen traits, plus a matching
 * background. PreStart binds the two grid renderers, asks the server for the trait list and yields
 * until Traits has stored a non-null list. OnStart reads the player's god, fills both grids and
 * brings the god's background to the front. The trait list is cleaned of empty references as it
 * arrives, and TraitItem also skips them as a second guard.
 */
using PrinoVio;
using DBDef;
using System.Collections;
using Thea2.Client;
using Thea2.Common;
using UnityEngine.UI;
using UnityEngine;
using Thea2.General;
using System.Collections.Generic;
using TMPro;

namespace Thea2.Client
{
    public class GodInfo : ScreenBase
    {
        public GameObject bcgRoot;
        public GridItemManager domainsGrid;
        public GridItemManager traitsGrid;

        public Button btClose;

        public RawImage godIcon;
        public TextMeshProUGUI godName;

        List<DBReference<Trait>> chosenTraits;

        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            // Renderers are bound before any data exists, so the grids are ready by the time
            // OnStart fills them.
            domainsGrid.CustomDynamicItem(DomainItem);
            traitsGrid.CustomDynamicItem(TraitItem);

            Debug.Log("Trait list request");
            // The listener is registered before the request goes out, so the reply can't arrive
            // unheard.
            MHEventSystem.RegisterListener<NOTraits>(Traits, this);
            NOCSGetTraits request = new NOCSGetTraits();
            PhotonManager.SendToServer(request);

            Debug.Log("Trait list request Wait");
            // The wait ends only once Traits runs. Because Traits replaces a null list with an
            // empty one, a reply with no traits still releases the wait.
            while (chosenTraits == null) { yield return null; }
        }

        void Traits(object sender, object e)
        {
            Debug.Log("Traits downloaded "+ (sender as NOTraits).traits);
            chosenTraits = (sender as NOTraits).traits;

            if (chosenTraits == null)
            {
                Debug.Log("Trait list null");
                chosenTraits = new List<DBReference<Trait>>();
            }
            else
            {
                Debug.Log("Trait list " + chosenTraits.Count);
                // References that are null or that resolve to no trait are dropped, so the grid
                // only gets displayable traits.
                chosenTraits = chosenTraits.FindAll(o => o != null && o.Get() != null);
                Debug.Log("Trait list filtered " + chosenTraits.Count);
            }
        }

        public override void OnStart()
        {
            base.OnStart();

            // The god is looked up by the local player's id, and t0 holds the God record used for
            // icon, name and domains.
            Multitype<God, string> playerGodData = ConnectionManager.GetPlayerList().GetGod(RootNetworkManager.GetMyPlayerID());

            godIcon.texture = AssetManager.GetTexture(playerGodData.t0.descriptionInfo);
            godName.text = Localization.Get(playerGodData.t0.descriptionInfo.name);

            Debug.Log("Screen start/ grid update");
            domainsGrid.UpdateGrid(playerGodData.t0.domains);
            traitsGrid.UpdateGrid(chosenTraits);

            UpdateScreen();
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s)) { return true; }

            if (s == btClose)
            {
                UIManager.Close(this);
            }
            return true;
        }


        void UpdateScreen()
        {
            UpdateBackgroud();
        }

        void UpdateBackgroud()
        {
            Multitype<God, string> playerGodData = ConnectionManager.GetPlayerList().GetGod(RootNetworkManager.GetMyPlayerID());

            // The background is a child of bcgRoot named after the god's icon name. Making it the
            // last sibling draws it above the other backgrounds. If no child has that name, an
            // error is logged and the order stays unchanged.
            GameObject background = bcgRoot.FindByName(playerGodData.t0.descriptionInfo.iconName);
            if (background == null)
            {
                Debug.LogError("[ERROR]Missing god background called " + playerGodData.t0.descriptionInfo.iconName);
                return;
            }
            background.transform.SetAsLastSibling();
        }

        //Items register
        void DomainItem(GameObject item, object source, object data, int itemIndex = 0)
        {
            Tag domainTag = source as Tag;
            DomainSlotListItem dsli=item.GetComponent<DomainSlotListItem>();
            dsli.icon.texture = AssetManager.GetTexture(domainTag);
            dsli.label.text = Localization.Get(domainTag.descriptionInfo.name);
        }

        void TraitItem(GameObject item, object source, object data, int index)
        {
            DBReference<Trait> dbRef = source as DBReference<Trait>;
            TraitListItem tli= item.GetComponent<TraitListItem>();
            // Empty or unresolvable entries leave the item as it was instead of throwing.
            if (dbRef == null)
            {
                return;
            }
            Trait trait = dbRef.Get();
            if (trait == null)
            {
                return;
            }
            tli.domainIcon.texture = AssetManager.GetTexture(trait.descriptionInfo);
            tli.traitDescription.text = Localization.Get(trait.descriptionInfo.description);
            tli.traitName.text = Localization.Get(trait.descriptionInfo.name);
        }
    }
}
