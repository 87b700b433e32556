/*
 * Shows one entry of the client's turn summary in a reusable list cell and sets up what clicking
 * it does. The grid calls UpdateMe with a ClientTurnSummaryData. UpdateMe hides every icon and
 * clears the Button's runtime listeners, then picks an icon, count and texture by the entry's
 * tsType and adds click listeners through AddButton, AddButtonScreen and AddButtonNavBarScreen. A
 * left click runs those listeners in the order they were added: they centre the camera, select the
 * group or open a screen. A right click goes through OnPointerClick instead; it removes the entry
 * from ClientManager's summary and refreshes the HUD.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using PrinoVio;
using Thea2.Common;

namespace Thea2.Client
{
    public class TurnNotificationListItem : MonoBehaviour, IPointerClickHandler
    {
        public GameObject seasonSpring;
        public GameObject seasonSummer;
        public GameObject seasonAutumn;
        public GameObject seasonWinter;
        public GameObject enemy;
        public GameObject advancementPoint;
        public GameObject unassignedTask;
        public GameObject resourceDepleted;
        public GameObject levelUp;
        public GameObject framePositive;
        public GameObject frameNegative;
        public GameObject frameInfo;
        public GameObject cannotBuild;
        
        public RawImage icon;
        public TextMeshProUGUI itemCount;

        /// <summary>
        /// The entry this cell shows. It stays null until UpdateMe finishes, and a right click does
        /// nothing while it is null.
        /// </summary>
        private ClientTurnSummaryData data;

        /// <summary>
        /// Every child of the icons' shared parent, collected once in Awake so that UpdateMe can
        /// hide them all in one pass.
        /// </summary>
        private List<GameObject> allGO;
        private Button button;

        public void Awake()
        {
            #region all icon parents
            List<GameObject> allTemp = new List<GameObject>();
            // Uses seasonSpring's parent as the container of the icon objects. Awake has to run
            // before the first UpdateMe, or allGO is still null when UpdateMe reads it.
            foreach (Transform child in seasonSpring.transform.parent)
            {
                allTemp.Add(child.gameObject);
            }
            allGO = allTemp;
            #endregion
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if( data == null ) { return; }

            // Only right clicks are handled here; left clicks reach the listeners that UpdateMe
            // adds to the Button on this object.
            if( eventData.button == PointerEventData.InputButton.Right )
            {
                // Deletes the entry from the client's list and then redraws the HUD's turn
                // summary.
                ClientManager.RemoveTurnSummaryData( data );
                HUD.Get().UpdateTurnSummary();
            }
        }
        
        // this item has been reused by the gridlist
        public void UpdateMe(ClientTurnSummaryData data)
        {
            // data is set again only at the end of this method. ButtonReset drops the previous
            // entry's listeners, so a reused cell never runs actions for the old entry.
            this.data = null;
            ButtonReset();

            allGO.ForEach(o => o.SetActive(false));
            itemCount.text = string.Empty;
            advancementPoint.SetActive(false);
            unassignedTask.SetActive(false);
            levelUp.SetActive(false);
            cannotBuild.SetActive(false);
            framePositive.SetActive(false);
            icon.gameObject.SetActive(false);

            // Example: relatedValue 2 shows "+2". The click opens Advancement on the Standard
            // layer and also removes this entry from the summary.
            if (data.tsType == ClientTurnSummaryData.TSType.AdvancementPoint)
            {
                advancementPoint.SetActive(true);
                itemCount.text = "+" + data.relatedValue;
                AddButtonScreen( UIManager.Screen.Advancement, UIManager.Layer.Standard, data);
            }
            else if (data.tsType == ClientTurnSummaryData.TSType.CharacterLevelUp)
            {
                levelUp.SetActive(true);
                // relatedValue is used as an entity id within the group. If the group or entity is
                // missing, the icon stays hidden, but the click still opens CharacterProgression
                // as a popup.
                ClientGroupData CGD = ClientGroupData.GetFor(data.groupID);
                if( CGD != null )
                {
                    ClientEntity CE = CGD.GetEntity( data.relatedValue );
                    if( CE != null )
                    {
                        icon.gameObject.SetActive(true);
                        icon.texture = CE.GetIcon();
                    }
                }
                AddButtonScreen( UIManager.Screen.CharacterProgression, UIManager.Layer.Popup );
            }
            else if (data.tsType == ClientTurnSummaryData.TSType.UnassignedTask)
            {
                unassignedTask.SetActive(true);
                ClientGroupData CGD = ClientGroupData.GetFor(data.groupID);
                if( CGD != null )
                {
                    // This listener centres the camera on data.position and selects the group
                    // first; the nav-bar listener added below then opens the task's screen.
                    AddButton( data.groupID, true, data.position );
                    GroupTask Task = data.taskRef;
                    icon.gameObject.SetActive(true);
                    // taskRef has to be non-null for this kind, because its icon is read without a
                    // check.
                    icon.texture = Task.GetIcon();

                    // Gathering, cooking or resource-crafting, and ritual tasks get their own
                    // screens; any other task type opens Crafting.
                    if( Task is GatheringTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Gathering );
                    else if( Task is CookingCraftingTask || Task is ResourceCraftingTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Cooking );
                    else if( Task is RitualsTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Rituals );
                    else
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Crafting );
                }
            }
            else if (data.tsType == ClientTurnSummaryData.TSType.BuildToClose)
            {
                // Shows only the cannot-build icon and keeps the task icon hidden; the click
                // centres on the position and then goes to Crafting.
                cannotBuild.SetActive( true );
                ClientGroupData CGD = ClientGroupData.GetFor(data.groupID);
                if( CGD != null )
                {
                    AddButton( data.groupID, true, data.position );
                    GroupTask Task = data.taskRef;
                    icon.gameObject.SetActive(false);
                    AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Crafting );
                }
            }
            else if ( data.tsType == ClientTurnSummaryData.TSType.ItemComplete || data.tsType == ClientTurnSummaryData.TSType.GatheringComplete ||
                    data.tsType == ClientTurnSummaryData.TSType.BuildingComplete || data.tsType == ClientTurnSummaryData.TSType.RitualComplete ||
                    data.tsType == ClientTurnSummaryData.TSType.ResearchTaskComplete )
            {
                // Every completion kind shares this branch. The positive frame is shown and the
                // icon is made visible before its texture is chosen below.
                framePositive.SetActive(true);
                icon.gameObject.SetActive(true);
                ClientGroupData CGD = ClientGroupData.GetFor(data.groupID);
                if( CGD != null )
                {
                    AddButton( data.groupID, true, data.position );
                    GroupTask Task = data.taskRef;

                    // Same mapping as for unassigned tasks, with ResearchTask added and sent to
                    // Research.
                    if( Task is GatheringTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Gathering );
                    else if( Task is CookingCraftingTask || Task is ResourceCraftingTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Cooking );
                    else if( Task is RitualsTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Rituals );
                    else if( Task is ResearchTask )
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Research );
                    else
                        AddButtonNavBarScreen( CGD.GetID(), UIManager.Screen.Crafting );
                    // Pack sizes above 1 are shown as a count: packSize 3 gives "+3", while a
                    // single item leaves the count empty.
                    if( Task != null && Task.packSize > 1 ) itemCount.text = "+" + Task.packSize.ToString();
                }

                // A non-zero descriptionInfoID takes priority; otherwise the task's own
                // description info supplies the texture.
                if( data.descriptionInfoID != 0 )
                {
                    DBDef.DescriptionInfo Icon = DBDef.DescriptionInfoUtils.GetDescriptionInfo( data.descriptionInfoID, true );
                    icon.texture = AssetManager.GetTexture( Icon );
                }
                else if(    data.taskRef != null &&
                            data.taskRef.GetDescriptionInfo() != null )
                {
                    icon.texture = AssetManager.GetTexture( data.taskRef.GetDescriptionInfo() );
                }
            }
            
            // Stored last, so OnPointerClick acts only once the cell has been fully set up for
            // this entry.
            this.data = data;
        }
        
        /// <summary>
        /// RemoveAllListeners clears only listeners added from code, not ones set in the Inspector.
        /// Every listener this class adds is cleared here when the cell is reused.
        /// </summary>
        private void ButtonReset()
        {
            Button button = GetComponent<Button>();
            button.onClick.RemoveAllListeners();
        }
        
        /// <summary>
        /// The listener keeps the groupID and position passed in. It always centres the camera, and
        /// selects the group only if the group is still found and has at least one character.
        /// </summary>
        private void AddButton( int groupID, bool focusPosition = false, Vector3i position = default(Vector3i) )
        {
            Button button = GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                CameraControler.CenterAt( position );
                if( groupID > 0 )
                {
                    ClientGroupData CGD = ClientGroupData.GetFor( groupID );
                    if( ( CGD != null ) && ( CGD.GetCharacterCount() > 0 ) )
                        GroupSelectionManager.Get().Select( CGD, true );
                }
            });
        }

        /// <summary>
        /// With the default Screen.MAX the listener does nothing. removeOnClick is matched by
        /// reference: the summary is rebuilt without that entry, keeping the others in order, and
        /// stored back.
        /// </summary>
        private void AddButtonScreen( UIManager.Screen openScreen = UIManager.Screen.MAX, UIManager.Layer layer = UIManager.Layer.Standard, ClientTurnSummaryData removeOnClick = null )
        {
            Button button = GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                if( openScreen != UIManager.Screen.MAX )
                {
                    UIManager.GetOrOpen( openScreen, layer, null );
                    if( removeOnClick != null )
                    {
                        // remove the data
                        List<ClientTurnSummaryData> list = ClientManager.GetTurnSummary().FindAll(
                        (ClientTurnSummaryData o) =>
                        {
                            return( o != removeOnClick );
                        } );
                        ClientManager.SetTurnSummary( list );
                    }
                }
            });
        }
        
        /// <summary>
        /// For a positive groupID the group is selected if found, and the screen opens only when
        /// CGD.Get() reports Settlement or Camping; a group that can't be found also stops here. A
        /// groupID of 0 or less skips these checks. Screens with no NavBar child below only log an
        /// error.
        /// </summary>
        private void AddButtonNavBarScreen( int groupID, UIManager.Screen openScreen = UIManager.Screen.MAX )
        {
            Button button = GetComponent<Button>();
            button.onClick.AddListener(() =>
            {
                if( groupID > 0 )
                {
                    ClientGroupData CGD = ClientGroupData.GetFor( groupID );
                    if( CGD != null )
                        GroupSelectionManager.Get().Select( CGD, true );
                    if( ( CGD == null ) || ( ( !CGD.Get().Settlement ) && ( !CGD.Get().Camping ) ) )
                        return;
                }
                if( openScreen == UIManager.Screen.Gathering )
                    NavBar.OpenWithChild<Gathering>();
                else if( openScreen == UIManager.Screen.Crafting )
                    NavBar.OpenWithChild<Crafting>();
                else if( openScreen == UIManager.Screen.Cooking )
                    NavBar.OpenWithChild<Cooking>();
                else if( openScreen == UIManager.Screen.Rituals )
                    NavBar.OpenWithChild<Rituals>();
                else if( openScreen == UIManager.Screen.Research )
                    NavBar.OpenWithChild<Research>();
                else
                    Debug.LogError( "[ERROR]Not Implemented functionality!!" );
            });
        }
    }
}
