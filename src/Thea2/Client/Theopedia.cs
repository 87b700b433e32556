/*
 * Shows an encyclopedia of creature and terrain research artifacts that the server sends as an
 * NOTheopediaContent message. PreStart registers for that message, sends the request, and waits
 * each frame until Content stores the reply. OnStart wires up the buttons and fills two index
 * grids. Clicking an index entry calls OpenPageForItem, which hides the index and shows a detail
 * page. On that page, prev/next buttons move through the same filtered list. The creature and
 * terrain pages share the single pageIndex field, which OpenPageForItem resets to the clicked
 * entry's position.
 */
namespace Thea2.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Thea2.Common;
    using PrinoVio;
    using Thea2.General;
    using UnityEngine;
    using UnityEngine.UI;

    public class Theopedia : ScreenBase
    {
        public TMPro.TextMeshProUGUI characterName;
        public TMPro.TextMeshProUGUI characterDesc;
        public TMPro.TextMeshProUGUI characterPage;
        public GameObject characterCollected;
        public GameObject characterResearched;
        public RawImage characterImage;
        public Button prevCharacter;
        public Button nextCharacter;

        public TMPro.TextMeshProUGUI terrainName;
        public TMPro.TextMeshProUGUI terrainDesc;
        public TMPro.TextMeshProUGUI terrainPage;
        public GameObject terrainCollected;
        public GameObject terrainResearched;
        public RawImage terrainImage;
        public Button prevTerrain;
        public Button nextTerrain;

        public GridItemManager characterIndexGrid;
        public GridItemManager terrainIndexGrid;

        public GameObject characters;
        public GameObject terrains;
        public GameObject indexes;

        public Button btClose;
        public Button btIndex;

        /// <summary>
        /// Stays null until the server reply arrives, and PreStart does not finish until it is set.
        /// </summary>
        private NOTheopediaContent researchData;
        /// <summary>
        /// Position within the filtered creature or terrain list shown on the open detail page.
        /// </summary>
        private int pageIndex = 0;

        public override IEnumerator PreStart()
        {
            yield return base.PreStart();

            MHEventSystem.RegisterListener<NOTheopediaContent>(Content, this);
            // The listener is registered before the request is sent, so the reply cannot arrive
            // with nobody listening.
            PhotonManager.SendToServer(new NOCSRequestTheopediaContent ());

            // Wait for data to be present
            while (this.researchData == null)
                yield return null;
        }

        void Content(object sender, object e)
        {
            // The content is taken from the sender argument, not from e.
            researchData = sender as NOTheopediaContent;
            
        }

        public override void OnStart()
        {
            base.OnStart();

            characterIndexGrid.CustomDynamicItem(IndexItem, UpdateIndexes);
            terrainIndexGrid.CustomDynamicItem(IndexItem, UpdateIndexes);

            // The paging handlers only move pageIndex. The Update*Details methods clamp the index
            // they display, and they disable the buttons at either end.
            this.nextCharacter.onClick.AddListener(delegate {
                pageIndex++;
                UpdateCharacterDetails (this.pageIndex);
             });

            this.prevCharacter.onClick.AddListener(delegate {
                pageIndex--;
                UpdateCharacterDetails (this.pageIndex);
            });

            this.nextTerrain.onClick.AddListener(delegate {
                pageIndex++;
                UpdateTerrainDetails (this.pageIndex);
            });

            this.prevTerrain.onClick.AddListener(delegate {
                pageIndex--;
                UpdateTerrainDetails(this.pageIndex);
            });

            // The back-to-index button is hidden while the index view is showing. OpenPageForItem
            // shows it.
            btIndex.gameObject.SetActive(false);

            UpdateIndexes();
        }

        private void UpdateIndexes()
        {
            // With no artifacts, both index grids are cleared. Because no index entries exist in
            // that case, no detail page can be opened.
            if (this.researchData.artifacts == null)
            {
                this.characterIndexGrid.UpdateGrid<ResearchArtifactsBase>(new List<ResearchArtifactsBase> ());
                this.terrainIndexGrid.UpdateGrid<ResearchArtifactsBase>(new List<ResearchArtifactsBase> ());
            }
            else
            {
                // Creatures and terrains are filtered in list order. The grid index of an entry
                // therefore matches its position in the list that the detail methods rebuild with
                // the same filter.
                List<ResearchArtifactsBase> creatures = this.researchData.artifacts.FindAll(o => o is ResearchArtifactsCreatures);
                List<ResearchArtifactsBase> terrain = this.researchData.artifacts.FindAll(o => o is ResearchArtifactsTerrain);

                this.characterIndexGrid.UpdateGrid<ResearchArtifactsBase>(creatures);
                this.terrainIndexGrid.UpdateGrid<ResearchArtifactsBase>(terrain);
            }
        }

        void IndexItem(GameObject item, object source, object data, int index)
        {
            Button bt = item.GetComponent<Button>();
            ResearchArtifactsBase ra = source as ResearchArtifactsBase;

            var title = item.FindByNameGetComponent<TMPro.TextMeshProUGUI>("Name");

            GameObject collected = item.FindByName("Collected");
            GameObject researched = item.FindByName("Researched");

            // Titles are numbered from 1, for example grid index 0 shows as "1. " followed by the
            // localized name.
            title.text = (index + 1) + ". " + Localization.Get(ra.GetDI().name);

            if (collected != null)
                collected.SetActive(ra.status >= ResearchArtifactsBase.Status.Found);

            if (researched != null)
                researched.SetActive(ra.status >= ResearchArtifactsBase.Status.Researched);

            // Old listeners are cleared first, so an item that is populated again does not also
            // open the page of an artifact it showed before.
            bt.onClick.RemoveAllListeners();

            bt.onClick.AddListener(delegate {
                OpenPageForItem(ra, index);
            });
        }

        void OpenPageForItem(ResearchArtifactsBase ra, int index)
        {
            this.indexes.SetActive(false);
            this.btIndex.gameObject.SetActive(true);

            this.pageIndex = index;

            // Any artifact that is not a creature is treated as terrain.
            if (ra is ResearchArtifactsCreatures)
            {
                this.characters.SetActive(true);
                this.terrains.SetActive(false);

                UpdateCharacterDetails(index);
            }
            else
            {
                this.characters.SetActive(false);
                this.terrains.SetActive(true);

                UpdateTerrainDetails(index);
            }
        }

        void UpdateCharacterDetails(int index)
        {
            List<ResearchArtifactsBase> characters = this.researchData.artifacts.FindAll(o => o is ResearchArtifactsCreatures);

            // Out-of-range indexes are clamped to the last and first entries. For example, with 4
            // creatures an index of 7 shows entry 3 (page "4/4") and an index of -1 shows entry 0.
            // The clamped value is not written back to pageIndex.
            if (characters.Count <= index)
                index = characters.Count - 1;

            if (index < 0)
                index = 0;

            this.characterName.text = Localization.Get(characters[index].GetDI().name);
            this.characterDesc.text = Localization.Get(characters[index].GetDI().description);
            this.characterPage.text = (index + 1) + "/" + characters.Count;

            // The creature page uses strict comparisons: a status above None counts as collected
            // and a status above Found counts as researched.
            this.characterCollected.SetActive(characters[index].status > ResearchArtifactsBase.Status.None);
            this.characterResearched.SetActive(characters[index].status > ResearchArtifactsBase.Status.Found);

            ResearchArtifactsCreatures r = characters[index] as ResearchArtifactsCreatures;

            // Male graphics are used when any exist. Otherwise the first female graphic is shown.
            if(r.subrace.Get().graphicsMale != null && r.subrace.Get().graphicsMale.Length > 0)
                this.characterImage.texture = AssetManager.GetTexture(r.subrace.Get().graphicsMale[0]);
            else
                this.characterImage.texture = AssetManager.GetTexture(r.subrace.Get().graphicsFemale[0]);

            // When there is a single entry, both prev and next end up disabled.
            if (index == 0)
                this.prevCharacter.interactable = false;
            else
                this.prevCharacter.interactable = true;

            if (index == characters.Count - 1)
                this.nextCharacter.interactable = false;
            else
                this.nextCharacter.interactable = true;
        }

        void UpdateTerrainDetails(int index)
        {
            List<ResearchArtifactsBase> terrains = this.researchData.artifacts.FindAll(o => o is ResearchArtifactsTerrain);

            if (terrains.Count <= index)
                index = terrains.Count - 1;

            if (index < 0)
                index = 0;

            this.terrainName.text = Localization.Get(terrains[index].GetDI().name);
            this.terrainDesc.text = Localization.Get(terrains[index].GetDI().description);
            this.terrainPage.text = (index + 1) + "/" + terrains.Count;

            // The terrain collected marker is always shown, whatever the artifact's status.
            this.terrainCollected.SetActive(true);
            this.terrainResearched.SetActive(terrains[index].status > ResearchArtifactsBase.Status.Found);

            this.terrainImage.texture = AssetManager.GetTexture (terrains [index].GetDI());

            if (index == 0)
                this.prevTerrain.interactable = false;
            else
                this.prevTerrain.interactable = true;

            if (index == terrains.Count - 1)
                this.nextTerrain.interactable = false;
            else
                this.nextTerrain.interactable = true;
        }

        protected override bool ButtonClick(Selectable s)
        {
            if (base.ButtonClick(s))
                return true;

            if (s == btClose)
            {
                UIManager.Close(this);
                return true;
            }

            // Returns to the index view by hiding both detail pages and the back button.
            if (s == btIndex)
            {
                this.characters.SetActive(false);
                this.terrains.SetActive(false);
                this.indexes.SetActive(true);

                this.btIndex.gameObject.SetActive(false);
            }

            // True is returned for any selectable that reaches this point, including ones that
            // were not matched above.
            return true;
        }
    }
}
