/*
 * Lets the player pick a subrace, a sex and a portrait, then saves these choices to the selected
 * profile. OnStart collects subraces from the profile's preferred traits into the grid and wires
 * the toggles and portrait buttons. ClassSelected sets sexNone and the toggle states before
 * UpdateAfterChange picks the matching graphics array and wraps selectedImage within it.
 * ButtonClick on advance stores the subrace, sex, portrait and name, then saves the profile.
 */
using UnityEngine;
using PrinoVio;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using DBDef;
using Thea2.Common;

namespace Thea2.Client
{
    public class GodsChosen : GameSMScreen
    {
        public Button btPrevPortrait, btNextPortrait;
        public TMPro.TMP_InputField inputName;
        public TMPro.TextMeshProUGUI portraitPage;
        public RawImage characterPortrait;

        public GridItemManager classGrid;

        public Toggle male, female;
        /// <summary>
        /// Subraces added by the preferred traits, without duplicates, in order of first
        /// appearance; this list is the grid's data.
        /// </summary>
        List<DBDef.Subrace> srs = new List<DBDef.Subrace>();
        /// <summary>
        /// True when the selected subrace carries GENDER_OTHER; both sex toggles are then disabled
        /// and the male graphics list is used.
        /// </summary>
        bool sexNone;

        /// <summary>
        /// Index into the current graphics array; buttons may push it out of range, and
        /// UpdateAfterChange wraps it back.
        /// </summary>
        int selectedImage;
        string chosenImageName;

        public override void OnStart()
        {
            base.OnStart();
            if (PlayerProfile.selectedProfile.prefferedTraits != null)
            {
                foreach (var t in PlayerProfile.selectedProfile.prefferedTraits)
                {
                    if (t != null && t.Get().addSubrace != null)
                    {
                        foreach (var sr in t.Get().addSubrace)
                        {
                            // A subrace added by two traits is listed only once.
                            if (!srs.Contains(sr))
                            srs.Add(sr);
                        }
                    }
                }
            }
            classGrid.CustomDynamicItem(ClassItem);
            classGrid.UpdateGrid(srs);

            classGrid.onSelectionChange += ClassSelected;
            classGrid.SelectItem(0);
            male.onValueChanged.AddListener((b) => { UpdateAfterChange(); });
            female.onValueChanged.AddListener((b) => { UpdateAfterChange(); });
            // No bounds check here; for example, with 3 portraits, pressing previous at index 0
            // gives -1, which UpdateAfterChange turns into 2.
            btPrevPortrait.onClick.AddListener(() => { selectedImage--; UpdateAfterChange(); });
            btNextPortrait.onClick.AddListener(() => { selectedImage++; UpdateAfterChange(); });

            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveEnter, RollOver, this);
            MHEventSystem.RegisterListener(EventNames.GridItemInteractiveExit, RollOut, this);
            // Keeps both toggles from being on at once by clearing female.
            if(male.isOn && female.isOn)
            {
                female.isOn = false;
            }
        }

        public override void Activated()
        {
            base.Activated();
            // The tutorial opens only while its tutorial state is still false.
            if (!PlayerProfile.TutorialState(PlayerProfile.TutorialScreens.tutorialGodsChosen))
            {
                UIManager.Open<TutorialGodsChosen>(UIManager.Layer.TopLayer, this);
            }
        }

        /// <summary>
        /// Fills one class cell; source is the Subrace, and its descriptionInfo is used as the icon
        /// texture key.
        /// </summary>
        void ClassItem(GameObject item, object source, object data, int index)
        {
            DBDef.Subrace t = source as DBDef.Subrace;
            RawImage img = item.FindByNameGetComponent<RawImage>("ClassIcon");
            img.texture = AssetManager.GetTexture(t.descriptionInfo);
        }
        void RollOut(object sender, object e)
        {
            TopLayer.CloseTooltip();
        }

        void RollOver(object sender, object e)
        {
            // sender is the rolled-over grid item and e is its grid, which maps the item's
            // GameObject back to its Subrace.
            GridItemInteractiveRollOver ri = sender as GridItemInteractiveRollOver;
            GridItemManager grid = e as GridItemManager;

            if (ri != null)
            {
                GameObject go = ri.gameObject;
                DBDef.Subrace t = grid.GetDataForGameObject(go) as DBDef.Subrace;
                TopLayer.ShowSimpleTooltip(t.descriptionInfo, go);
            }
        }
        void ClassSelected(object ob)
        {

            DBDef.Subrace sr = classGrid.GetSelectedObject<DBDef.Subrace>();

            // Main and second attributes are matched by tag, common attributes by countedTag.tag;
            // a GENDER_OTHER match in any of them sets sexNone.
            if ((sr.mainSubraceAttributes != null && Array.Find(sr.mainSubraceAttributes, o => o.tag == (DBDef.Tag)TAG.GENDER_OTHER) != null) ||
                (sr.secondSubraceAttributes != null && Array.Find(sr.secondSubraceAttributes, o => o.tag == (DBDef.Tag)TAG.GENDER_OTHER) != null) ||
                (sr.commonSubraceAttributes != null && Array.Find(sr.commonSubraceAttributes, o => o.countedTag.tag == (DBDef.Tag)TAG.GENDER_OTHER) != null))
            {
                sexNone = true;
            }
            else
            {
                sexNone = false;
            }

            if (sexNone)
            {
                male.interactable = false;
                female.interactable = false;
                male.isOn = false;
                female.isOn = false;
            }
            else
            {
                // A subrace without male graphics forces female on, and one without female
                // graphics forces male on.
                if (sr.graphicsMale == null)
                {
                    male.interactable = false;
                    male.isOn = false;
                    female.isOn = true;
                }
                else
                {
                    male.interactable = true;
                }
                if (sr.graphicsFemale == null)
                {
                    female.interactable = false;
                    female.isOn = false;
                    male.isOn = true;
                }
                else
                {
                    female.interactable = true;
                }
            }
            UpdateAfterChange();
        }
        void UpdateAfterChange()
        {
            DBDef.Subrace sr = classGrid.GetSelectedObject<DBDef.Subrace>();
            string[] graphics;
            // With sexNone the male list is used; otherwise the male toggle decides.
            if (sexNone || male.isOn)
            {
                graphics = sr.graphicsMale;
            }
            else
            {
                graphics = sr.graphicsFemale;
            }
            // Wraps the index: with 4 portraits, 4 becomes 0 and -1 becomes 3.
            if (selectedImage >= graphics.Length) selectedImage = 0;
            if (selectedImage < 0) selectedImage = graphics.Length - 1;
            chosenImageName = graphics[selectedImage];
            characterPortrait.texture = AssetManager.GetTexture(TextureAtlasses.Character,chosenImageName);
            // Shown one-based, for example "1/4".
            portraitPage.text = (selectedImage + 1) + "/" + graphics.Length;
        }
        protected override bool ButtonClick(Selectable s)
        {
            // Every selectable not handled by the base class returns true, whether or not it is
            // advance.
            if (base.ButtonClick(s)) return true;
            if (s == advance)
            {
                DBDef.Subrace sr = classGrid.GetSelectedObject<DBDef.Subrace>();
                PlayerProfile.selectedProfile.chosenSubrace = sr.dbName;
                string sex;
                // Precedence is sexNone, then male, then female; the tag's dbName is stored.
                if (sexNone) sex = ((DBDef.Tag)TAG.GENDER_OTHER).dbName;
                else if (male.isOn) sex = ((DBDef.Tag)TAG.GENDER_MALE).dbName;
                else sex = ((DBDef.Tag)TAG.GENDER_FEMALE).dbName;

                PlayerProfile.selectedProfile.chosenSex = sex;
                PlayerProfile.selectedProfile.chosenImage = chosenImageName;
                PlayerProfile.selectedProfile.chosenName = inputName.text;
                PlayerProfile.Save();

                // The local god-perk choices are sent to the server only when Photon is in offline
                // mode.
                if (PhotonNetwork.offlineMode)
                {
                    NOCSChosenGodPerks cho = NOCSChosenGodPerks.GetLocalChoices();
                    PhotonManager.SendToServer(cho);
                }
            }

            return true;
        }
    }
}
