/*
 * Shows one adventure event's nodes as a zoomable, scrollable graph of UI objects and draws link
 * lines from each output's socket to its target node's input socket. Only nodes whose estimated
 * screen rectangle overlaps the screen get a GameObject. These objects are pooled per node type
 * and reused as the view moves, and Update rebuilds them when a pan or zoom changes which nodes
 * are visible. Linking is driven by events: an output announces a drag, a coroutine draws a line
 * that follows the pointer until the left button is released, and the node under it reports itself
 * as the target. Closing hides the node objects, writes their measured sizes back onto the nodes,
 * and marks the module dirty when edits were flagged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Thea2.Common;
using PrinoVio;
using Thea2.Client;

namespace Thea2.EventEditor
{
    /// <summary>
    /// Aduce all methodes and data related to displaying a graph and interaction with nodes
    /// </summary>
    public class EventEditorGraph : ScreenBase, IPointerClickHandler
    {
        private GameObject startNode;
        /// <summary>
        /// Right-click menu, found by name in OnStart, hidden at first and then toggled or forced
        /// by SwitchRMBMenu.
        /// </summary>
        private GameObject rbmMenu;
        /// <summary>
        /// Prefabs chosen by CreateNode from the node's runtime type; each copy is created under
        /// scrollingContent.
        /// </summary>
        public GameObject nodeSourceAdventure;
        public GameObject nodeSourceChallenge;
        public GameObject nodeSourceSpawnOnMap;
        public GameObject nodeSourceProduceDrop;
        public GameObject nodeSourceDealDamage;
        public GameObject nodeSourceAdventureEnd;
        public GameObject nodeSourceAdventureStart;
        public GameObject nodeTrade;
        /// <summary>
        /// Parent of every node object. Its local position and scale are the graph's pan and zoom,
        /// and node positions and link endpoints are expressed in its local space.
        /// </summary>
        public GameObject scrollingContent;
        /// <summary>
        /// Layer that holds the link lines. OnStart hands it to LineConnector2.root, and it is
        /// moved to the end of its siblings so the lines draw over the nodes.
        /// </summary>
        public GameObject linksRoot;
        /// <summary>
        /// Prefab that LineConnector2.Connect copies for every new line, whether permanent or the
        /// temporary line used while dragging.
        /// </summary>
        public GameObject newLinkSource;
        public TMPro.TMP_InputField nodeSearchField;
        public Button nodeSearchAction;
        public Button btPrevNode;
        public Button btNextNode;
        public DropDownFilters nodeType; //the IS for filters

        Vector2 pos;
        /// <summary>
        /// Read by PreClose to decide whether to mark the module dirty. OnStart sets it through
        /// MarkAsDirty, so it is already true once the screen has started.
        /// </summary>
        bool eventChanged = false;
        /// <summary>
        /// Node reported by FinishLinking during a drag. It is still null when the button is
        /// released over no node, and the output is then disconnected.
        /// </summary>
        AdvNode targetForConnection;
        Coroutine linkUpdater;
        /// <summary>
        /// Last seen local x and y and lossy scale x and y of scrollingContent. Update compares it
        /// each frame to detect a pan or zoom.
        /// </summary>
        Vector4 containerStatus;

        bool useNewLinks = true;
        public AdvEvent selectedEvent = null;

        /// <summary>
        /// Zoom factor applied as the local scale of scrollingContent. The wheel changes it in
        /// steps of 0.02 within 0.3 to 1.0, and FocusAtNode resets it to 1.
        /// </summary>
        float scaleGraph = 1.0f;

        /// <summary>
        /// Line drawn for each output by DrawLink. An existing entry is moved and recoloured rather
        /// than replaced, and RemoveLink deletes entries together with their lines.
        /// </summary>
        Dictionary<AdvOutput, LineConnector2> existingConnectors = new Dictionary<AdvOutput, LineConnector2>();
        /// <summary>
        /// Last world position of linksRoot; when it changes, Update redraws the links.
        /// </summary>
        Vector3 scrollPosition = Vector3.zero;


        
        /// <summary>
        /// Currently visible nodes mapped to the object that shows each one. CreatGraph_NEW
        /// replaces this map on every pass.
        /// </summary>
        Dictionary<AdvNode, GameObject> nodeGOs = new Dictionary<AdvNode, GameObject>();
        /// <summary>
        /// Every node object ever created, grouped by node runtime type. Objects whose node left
        /// the view are handed to newly visible nodes of the same type instead of creating new
        /// copies.
        /// </summary>
        Dictionary<Type, List<GameObject>> cachedGOs = new Dictionary<Type, List<GameObject>>();

        /// <summary>
        /// Outputs whose line was registered through AddLinkConnection; ClearRelatedLinks and
        /// ClearLink work only on this map.
        /// </summary>
        Dictionary<AdvOutput, LineConnector2> links2 = new Dictionary<AdvOutput, LineConnector2>();
        /// <summary>
        /// Nodes whose links2 lines are removed at the start of the next UpdateLinks, after which
        /// the list is emptied.
        /// </summary>
        List<AdvNode> linksForRemoval = new List<AdvNode>();

        /// <summary>
        /// Loads the event selected in the parent screen, builds the visible part of its graph, and
        /// subscribes to output removal and to the start and end of linking.
        /// </summary>
        public override void OnStart()
        {
            base.OnStart();

            // Set before the first RedrawGraph below, because that call can create lines.
            LineConnector2.root = linksRoot.transform;

            rbmMenu = GameObjectUtils.FindByName(gameObject, "RMBMenu");
            rbmMenu.SetActive(false);

            selectedEvent = this.GetParentAs<EventEditorEvents>().GetSelectedEvent();

            if (selectedEvent.nodes != null)
            {
                UpdateTemporaryAllNodeData(); //prepare cached data and version for linker events

                RedrawGraph();
            }      

            // Every opening flags the event as changed, so PreClose marks the module dirty
            // whenever this screen closes after starting.
            MarkAsDirty();

            MHEventSystem.RegisterListener(EventNames.EventOutputRemove, RemoveOutput, this);
            MHEventSystem.RegisterListener(EventNames.EventOutputLink, StartLinking, this);
            MHEventSystem.RegisterListener(EventNames.EventOutputLinkConnect, FinishLinking, this);

            scrollingContent.transform.localScale = Vector3.one * scaleGraph;

            if (selectedEvent.nodes != null)
                Debug.Log("Node count " + selectedEvent.nodes.Length);

            if(nodeSearchField != null)
                nodeSearchField.onEndEdit.AddListener(delegate (string s)
                {
                    // Convert.ToInt32 throws on empty, non-numeric or out-of-range text, and the
                    // catch only logs it. For example, "12" focuses the node with ID 12, while
                    // "abc" just logs.
                    try
                    {
                        int i = Convert.ToInt32(s);
                        FocusAtNode(i);
                    }
                    catch
                    {
                        Debug.Log(nodeSearchField.text + " is not a number!");
                    }
                }
                );
        }

        /// <summary>
        /// Dispatches on the clicked control's name and returns false for names it does not know.
        /// </summary>
        protected override bool ButtonClick(Selectable s)
        {            
            base.ButtonClick(s);
            // Pointer position in the content's local space, the same space as node positions. It
            // is passed to AddNode as the placement of a new node.
            Vector3 mTransform = scrollingContent.transform.InverseTransformPoint(Input.mousePosition);

            bool bHandled = true;

            switch (s.name)
            {
                case "ButtonSave":
                    EventEditorModules eem = UIManager.GetScreenByClass<EventEditorModules>();
                    this.GetParentAs<EventEditorEvents>().MakeModuleDirty(null);
                    eem.SaveNow();
                    break;
                case "ButtonLeave":
                    UIManager.Close(this);
                    break;
                case "ButtonAddAdventure":
                    // Each add case follows the same order: create the node, build its outputs,
                    // add it to the event, rebuild the visible objects and links, then toggle the
                    // right-click menu.
                    NodeAdventure na = new NodeAdventure();
                    na.InitializeOutputs();
                    selectedEvent.AddNode(na, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonAddChallenge":
                    NodeChallenge nc = new NodeChallenge();
                    nc.InitializeOutputs();
                    selectedEvent.AddNode(nc, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonAddSpawnOnMap":
                    NodeSpawnOnMap nsm = new NodeSpawnOnMap();
                    nsm.InitializeOutputs();
                    selectedEvent.AddNode(nsm, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonAddProduceDrop":
                    NodeProduceDrop npd = new NodeProduceDrop();
                    npd.InitializeOutputs();
                    selectedEvent.AddNode(npd, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonAddDealDamage":
                    NodeDealDamage ndd = new NodeDealDamage();
                    ndd.InitializeOutputs();
                    selectedEvent.AddNode(ndd, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonAddTrade":
                    NodeTrade nt = new NodeTrade();
                    nt.InitializeOutputs();
                    selectedEvent.AddNode(nt, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonAddAdventureEnd":
                    NodeAdventureEnd nh = new NodeAdventureEnd();
                    nh.InitializeOutputs();
                    selectedEvent.AddNode(nh, mTransform);
                    RedrawGraph();
                    SwitchRMBMenu();
                    break;
                case "ButtonSearch":
                    // Same parsing as the search field's end-edit handler: text that is not a
                    // number is only logged.
                    if(nodeSearchField != null)
                    {
                        try
                        {
                            int i = Convert.ToInt32(nodeSearchField.text);
                            FocusAtNode(i);
                        }
                        catch(Exception e){
                            Debug.Log(nodeSearchField.text + " is not a number!");
                        }
                    }
                    break;
                default:
                    bHandled = false;
                    break;
            }
            return bHandled;
        }

        /// <summary>
        /// Centres the view on the first node with the given ID at zoom 1. It does nothing when no
        /// node has that ID.
        /// </summary>
        public void FocusAtNode(int i)
        {            
            AdvNode an = System.Array.Find(selectedEvent.nodes, (AdvNode o) => { return o.ID == i; });
            if(an != null)
            {
                Vector3 v = Vector3.zero;
                // A node's position is its top-left corner and it extends downward, so its centre
                // is (X + W/2, Y - H/2). Moving the content by minus that centre puts the node's
                // centre at the parent's origin. For example, a node at (400, -200) of size
                // 300x200 gives v = (-550, 300).
                v.x = (-an.PositionX) - an.Width / 2.0f;
                v.y = (-an.PositionY) + an.Height / 2.0f;

                scaleGraph = 1.0f;
                RectTransform rtransf = scrollingContent.transform as RectTransform;
                rtransf.localScale = Vector3.one;
                rtransf.localPosition = v;

                // Runs the per-frame checks at once so the nodes now in view get objects. This has
                // an effect only while the screen is active.
                Update();
            }          
        }

        /// <summary>
        /// Send the RBM menu into opposite state or the required state if an argument is passed
        /// </summary>
        public void SwitchRMBMenu(bool? requiredState = null)
        {
            if (requiredState.HasValue)
            {
                rbmMenu.SetActive(requiredState.Value);
            }
            else
            {
                rbmMenu.SetActive(!(rbmMenu.activeSelf));
            }
        }

        /// <summary>
        /// Each frame while active, this rebuilds visibility after a pan or zoom, applies wheel
        /// zoom, and redraws links when their layer has moved.
        /// </summary>
        public void Update()
        {
            if (stateStatus != State.StateStatus.Active) return;

            //recalculate
            Vector4 temp = new Vector4();

            RectTransform r = scrollingContent.transform as RectTransform;
            temp.x = r.localPosition.x;
            temp.y = r.localPosition.y;
            temp.z = r.lossyScale.x;
            temp.w = r.lossyScale.y;

            // Any pan or zoom changes this vector. RequireRedraw then rebuilds only if the set of
            // visible nodes no longer matches the objects shown.
            if (temp != containerStatus)
            {
                containerStatus = temp;

                if (RequireRedraw())
                    RedrawGraph();
            }

            //cand avem un dropdown activ oprim stergea lui cu rotita 
            if (GetChildScreens() == null || GetChildScreens().Count == 0)
            {
                //ok, sa mutam stergea lui cu rotita
                bool bUpdateScale = false;
                // Wheel zoom applies only when no child screen is open. Each frame with wheel
                // movement changes the scale by a fixed 0.02, however far the wheel turned.
                float wheelState = Input.GetAxis("Mouse ScrollWheel");
                // While a filter dropdown is open, the wheel is left to that dropdown and the
                // graph does not zoom.
                if (DropDownFilters.singleOpenedDropDown == null)
                {
                    if (wheelState > 0)
                    {
                        scaleGraph += 0.02f;
                        bUpdateScale = true;
                    }
                    else if (wheelState < 0)
                    {
                        scaleGraph -= 0.02f;
                        bUpdateScale = true;
                    }
                }

                if (bUpdateScale)
                {
                    // Example: at 0.31, one downward step gives 0.29, which is clamped to 0.3.
                    scaleGraph = Mathf.Clamp(scaleGraph, 0.3f, 1.0f);
                    scrollingContent.transform.localScale = Vector3.one * scaleGraph;
                }
                
            }

            // A Unity object tests false here when it is null or destroyed.
            if (linksRoot)
            {
                Vector3 v = linksRoot.transform.position;
                // Links are recomputed only when the link layer's world position differs from the
                // previous frame.
                if (v != scrollPosition)
                {
                    scrollPosition = v;
                    UpdateLinks();
                }
            }
        }

        /// <summary>
        /// Moves the link layer to the end of its siblings so lines stay drawn above the nodes
        /// during a drag.
        /// </summary>
        internal void DragStarted()
        {
            linksRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// A right click toggles the menu and places it at the pointer, clamped so the menu stays
        /// inside the screen.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                SwitchRMBMenu();

                //Make sure that we are in screen
                Vector2 nuPos = eventData.position;
                RectTransform r = rbmMenu.transform as RectTransform;
                // Half the menu's size. Left, right and top are kept half a menu away from the
                // screen edge, and the bottom limit is a full menu height. Example: a 200x300 menu
                // on a 1920x1080 screen clicked at (1900, 50) is placed at (1820, 300).
                Vector2 delta = new Vector2(r.rect.width, r.rect.height) * 0.5f;
                if (nuPos.x > Screen.width - delta.x)
                    nuPos.x = Screen.width - delta.x;
                else if (nuPos.x < delta.x)
                    nuPos.x = delta.x;

                if (nuPos.y > Screen.height - delta.y)
                    nuPos.y = Screen.height - delta.y;
                else if (nuPos.y < delta.y * 2)
                    nuPos.y = delta.y * 2;

                rbmMenu.transform.position = nuPos;
            }
        }

        #region Rect tools

        /// <summary>
        /// Maps the screen corners (0,0) and (Screen.width, Screen.height) through the content
        /// transform's InverseTransformDirection; the width and height are the differences between
        /// the mapped corners.
        /// </summary>
        public Rect GetVisibleArea()
        {
            Vector3 ltPoint = scrollingContent.transform.InverseTransformDirection(Vector3.zero);
            Vector3 rbPoint = scrollingContent.transform.InverseTransformDirection(new Vector3(Screen.width, Screen.height, 0));
            return new Rect(ltPoint.x, ltPoint.y, rbPoint.x - ltPoint.x, rbPoint.y - ltPoint.y);
        }

        #endregion

        /// <summary>
        /// Lets other code flag an edit so that PreClose marks the module dirty.
        /// </summary>
        public void MarkAsDirty()
        {
            eventChanged = true;
        }

        /// <summary>
        /// Hides the node objects and stores their sizes before the parent refreshes, then marks
        /// the module dirty if flagged and updates the parent screen.
        /// </summary>
        public override IEnumerator PreClose()
        {
            ClearGraph_NEW();
            if (eventChanged)
            {
                this.GetParentAs<EventEditorEvents>().MakeModuleDirty(null);
            }
            this.GetParentAs<EventEditorEvents>().UpdateScreen();
            return base.PreClose();
        }

        #region Graph things
        /// <summary>
        /// Clears all LineConnector lines and forgets existingConnectors, then asks each node, cast
        /// to EditorNode, to clear its editor object.
        /// </summary>
        void ClearGraph()
        {
            LineConnector.Clear();
            existingConnectors.Clear();
            foreach (AdvNode an in selectedEvent.nodes)
            {
                EditorNode en = an as EditorNode;
                en.ClearEditorObject();
            }
        }

        /// <summary>
        /// Builds one object for every node regardless of visibility, without the pool, then moves
        /// the link layer to the end of its siblings.
        /// </summary>
        void CreateGraph()
        {
            if (selectedEvent.nodes != null)
            {
                UpdateTemporaryAllNodeData(); //prepare cached data and version for linker events
                for (int i = 0; i < selectedEvent.nodes.Length; i++)
                {
                    CreateNode(selectedEvent.nodes[i]);
                }

                linksRoot.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Type checks run in order and the first match picks the prefab. A node matching none is
        /// logged and yields null.
        /// </summary>
        GameObject CreateNode(AdvNode an)
        {
            GameObject go = null;
            if (an is NodeStarting)
            {
                go = nodeSourceAdventureStart.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeAdventureEnd)
            {
                go = nodeSourceAdventureEnd.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeAdventure)
            {
                go = nodeSourceAdventure.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeChallenge)
            {
                go = nodeSourceChallenge.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeDealDamage)
            {
                go = nodeSourceDealDamage.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeProduceDrop)
            {
                go = nodeSourceProduceDrop.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeSpawnOnMap)
            {
                go = nodeSourceSpawnOnMap.InstantiateWithLocalization(scrollingContent.transform);
            }
            else if (an is NodeTrade)
            {
                go = nodeTrade.InstantiateWithLocalization(scrollingContent.transform);
            }
            if (go == null)
            {
                Debug.LogError("[ERROR]Missing object for " + an);
                return null;
            }

            // The stored node position becomes the object's local position inside the content,
            // which is the space the visibility tests and links use.
            go.transform.localPosition = new Vector3(an.PositionX, an.PositionY);
            return go;
        }
        #endregion Graph things



        #region BIT GRAPH
        /// <summary>
        /// Visible objects must be rebuilt before the links, because DrawLink reads socket
        /// positions from the objects in nodeGOs.
        /// </summary>
        public void RedrawGraph()
        {
            CreatGraph_NEW();
            UpdateLinks();
        }

        /// <summary>
        /// Returns true at the first node whose visibility disagrees with whether it has an object:
        /// visible without an object, or hidden with one.
        /// </summary>
        private bool RequireRedraw()
        {
            Rect visibleArea = new Rect(0, 0, Screen.width, Screen.height);
            RectTransform parentRectTransform = scrollingContent.transform as RectTransform;
            Vector3 scale = parentRectTransform.lossyScale;
            Vector3 pos = parentRectTransform.position;
            if (selectedEvent.nodes == null) return false;
            foreach (AdvNode n in selectedEvent.nodes)
            {
                // Sizes not yet measured default to 300 wide and 1000 tall, so unmeasured nodes
                // count as visible over a generous area.
                float height = n.Height > 0 ? n.Height : 1000;
                float width = n.Width > 0 ? n.Width : 300;
                // Screen top-left corner of the node: scale times position plus content position.
                // Example: scale 0.5, content at (960, 540), node at (-400, 100) of size 300x200
                // gives x from 760 to 910 and y from 540 to 590. That overlaps the screen, so the
                // result is true if the node has no object.
                float posX = scale.x * (n.PositionX) + pos.x;
                float width2 = scale.x * width;                
                float posY = scale.y * (n.PositionY) + pos.y;
                float height2 = scale.x * height;
                Rect nodeRect = new Rect(posX, posY - height2, width2, height2);
                if (visibleArea.Overlaps(nodeRect) && !nodeGOs.ContainsKey(n))
                {
                    return true;
                }
                if (!visibleArea.Overlaps(nodeRect) && nodeGOs.ContainsKey(n))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores each shown object's measured size on its node as whole numbers so later
        /// visibility tests use real sizes, then hides the object. Objects stay in the pool and in
        /// nodeGOs.
        /// </summary>
        void ClearGraph_NEW()
        {
            LineConnector2.Clear();

            foreach (KeyValuePair<AdvNode, GameObject> kv in nodeGOs)
            {
                float w = (kv.Value.transform as RectTransform).rect.width;
                float h = (kv.Value.transform as RectTransform).rect.height;
                kv.Key.Width = (int)w;
                kv.Key.Height = (int)h;
                kv.Value.SetActive(false);
            }
        }

        /// <summary>
        /// Collects the visible nodes with the same screen test as RequireRedraw, keeps the object
        /// of any node still visible, and gives newly visible nodes a free pooled object of their
        /// type or a new one. It then binds node data to objects newly assigned to a node and hides
        /// the objects no longer used.
        /// </summary>
        void CreatGraph_NEW()
        {
            Rect visibleArea = new Rect(0, 0, Screen.width, Screen.height);
            RectTransform parentRectTransform = scrollingContent.transform as RectTransform;
            Vector3 scale = parentRectTransform.lossyScale;
            Vector3 pos = parentRectTransform.position;
            List<AdvNode> visibleAdvNodes = new List<AdvNode>();
            foreach (AdvNode n in selectedEvent.nodes)
            {
                bool isVisible = false;
                if (parentRectTransform != null)
                {
                    float height = n.Height > 0 ? n.Height : 1000;
                    float width = n.Width > 0 ? n.Width : 300;
                    float posX = scale.x * (n.PositionX) + pos.x;
                    float width2 = scale.x * width;                    
                    float posY = scale.y * (n.PositionY) + pos.y;
                    float height2 = scale.x * height;
                    Rect nodeRect = new Rect(posX, posY - height2, width2, height2);
                    if (visibleArea.Overlaps(nodeRect))
                    {
                        isVisible = true;
                    }
                }
                else
                {
                    isVisible = true;
                }
                if (isVisible)
                {
                    visibleAdvNodes.Add(n);
                }
            }
            // The previous map is kept so objects can carry over, and a fresh map is filled for
            // this pass.
            Dictionary<AdvNode, GameObject> temp = nodeGOs;
            nodeGOs = new Dictionary<AdvNode, GameObject>();
            List<GameObject> usedGameObjects = new List<GameObject>();
            bool newGameObject = false;
            foreach (AdvNode n in visibleAdvNodes)
            {
                if (temp != null && temp.ContainsKey(n))
                {
                    nodeGOs[n] = temp[n];
                    temp[n].SetActive(true);
                    usedGameObjects.Add(temp[n]);
                }
                else
                {
                    Type dataType = n.GetType();
                    if (!cachedGOs.ContainsKey(dataType))
                    {
                        cachedGOs[dataType] = new List<GameObject>();
                    }
                    //cautam un GO neutilizat ( ori care nu face parte din visible, vezi ca unul dintre ele este nou ).
                    GameObject nextGO_SAMETYPE = cachedGOs[dataType].Find(
                        delegate (GameObject go)
                        {
                            // A pooled object is free when this pass has not claimed it and it
                            // does not belong to a node that stays visible. Objects of nodes that
                            // just left the view qualify even though they are still active.
                            if (usedGameObjects.Contains(go))
                                return false;

                            return visibleAdvNodes.Find(
                                delegate (AdvNode on)
                                {
                                    return temp.ContainsKey(on) && temp[on] == go;
                                }
                            ) == null;
                        }
                    );

                    // No free object of this type exists, so a new one is created, added to the
                    // pool and flagged for the layer reorder below.
                    if (nextGO_SAMETYPE == null)
                    {
                        nextGO_SAMETYPE = CreateNode(n);
                        cachedGOs[dataType].Add(nextGO_SAMETYPE);
                        newGameObject = true;
                    }
                    else
                    {
                        nextGO_SAMETYPE.SetActive(true);
                    }
                    usedGameObjects.Add(nextGO_SAMETYPE);
                    nodeGOs[n] = nextGO_SAMETYPE;
                }
            }

            foreach (KeyValuePair<AdvNode, GameObject> kv in nodeGOs)
            {
                // Only nodes whose object is new to them are rebound. A node that stays visible
                // keeps its object unchanged.
                if (!temp.ContainsKey(kv.Key))
                {
                    EditorNode en = kv.Key as EditorNode;
                    GameObject gobject = kv.Value;

                    en.UpdateEditorObject(gobject, this);
                }
            }



            
            foreach (KeyValuePair<AdvNode, GameObject> kv in temp)
            {
                // Objects shown in the last pass but not reused now store their node's size and
                // are hidden. They stay in the pool for later reuse.
                if (!usedGameObjects.Contains(kv.Value))
                {
                    float w = (kv.Value.transform as RectTransform).rect.width;
                    float h = (kv.Value.transform as RectTransform).rect.height;
                    kv.Key.Width = (int)w;
                    kv.Key.Height = (int)h;

                    kv.Value.SetActive(false);
                }
            }

            if (newGameObject)
            {
                // New objects are added at the end of the content's children, so the link layer is
                // moved to the end again to keep lines over the nodes.
                linksRoot.transform.SetAsLastSibling();
            }
        }
        

        

        /// <summary>
        /// Collects first and removes afterwards, because removing from a Dictionary while
        /// enumerating it throws. Both outputs leaving the node and outputs aiming at it are
        /// matched.
        /// </summary>
        private void ClearRelatedLinks(AdvNode n)
        {
            List<AdvOutput> toClear = null;
            foreach (KeyValuePair<AdvOutput, LineConnector2> kv in links2)
            {
                if (kv.Key.ownerID == n.ID || kv.Key.targetID == n.ID)
                {
                    if (toClear == null)
                    {
                        toClear = new List<AdvOutput>();
                    }
                    toClear.Add(kv.Key);
                }
            }
            if (toClear != null)
            {
                foreach (AdvOutput ao in toClear)
                {
                    ClearLink(ao);
                }
            }
        }

        private void ClearLink(AdvOutput n)
        {
            // Deletes the line and then the map entry. The key must be present, which holds for
            // keys taken from links2.
            links2[n].Remove();
            links2.Remove(n);
        }

        /// <summary>
        /// Waits one frame before redrawing links, so socket positions are read on the next frame.
        /// </summary>
        public void DelayedUpdateLinks()
        {
            StartCoroutine(DelayedUpdateLinksCoroutine());
        }

        IEnumerator DelayedUpdateLinksCoroutine()
        {
            yield return null;
            UpdateLinks();
            yield break;
        }

        /// <summary>
        /// First removes lines whose owner or target ID is missing from the event (every line when
        /// the event has no nodes). It then clears links for queued nodes, and finally draws or
        /// moves lines for outputs that end or start at a visible node.
        /// </summary>
        private void UpdateLinks()
        {
            linkUpdater = null;
            List<AdvOutput> toClear = null;
            if (existingConnectors != null && selectedEvent != null)
            {
                foreach (KeyValuePair<AdvOutput, LineConnector2> kv in existingConnectors)
                {
                    if (selectedEvent.nodes == null ||
                        Array.Find(selectedEvent.nodes, (AdvNode o) => { return o.ID == kv.Key.ownerID; }) == null ||
                        Array.Find(selectedEvent.nodes, (AdvNode o) => { return o.ID == kv.Key.targetID; }) == null)
                    {
                        if (toClear == null)
                        {
                            toClear = new List<AdvOutput>();
                        }
                        toClear.Add(kv.Key);
                    }
                }
            }
            if (toClear != null)
            {
                foreach (AdvOutput ao in toClear)
                {
                    RemoveLink(ao);
                }
            }
            foreach (AdvNode ao in linksForRemoval)
            {
                ClearRelatedLinks(ao);
            }
            linksForRemoval.Clear();
            if (nodeGOs == null)
            {
                return;
            }
            List<AdvOutput> outputsToAdd = new List<AdvOutput>();

            foreach (KeyValuePair<AdvNode, GameObject> kv in nodeGOs)
            {
                // A node whose GetInputs returns null adds none of its own outputs either, since
                // that step sits inside this block.
                List<AdvNode> inputs = kv.Key.GetInputs();
                if (inputs != null)
                {
                    foreach (AdvNode input in inputs)
                    {
                        if (input.outputs != null)
                        {
                            List<AdvOutput> outputs = input.outputs.FindAll(delegate (AdvOutput ao) { return ao.targetID == kv.Key.ID; });
                            outputsToAdd.AddRange(outputs);
                        }
                    }
                    if (kv.Key.outputs != null)
                    {
                        // An output between two visible nodes is collected twice. DrawLink reuses
                        // its existing line, so the second pass only moves it again.
                        outputsToAdd.AddRange(kv.Key.outputs);
                    }
                }
            }
            foreach (AdvOutput ao in outputsToAdd)
            {                
                AddLinkConnection(ao);
            }       
        }

        /// <summary>
        /// The first line registered for an output is kept in links2, and later calls only
        /// reposition it through DrawLink.
        /// </summary>
        private void AddLinkConnection(AdvOutput o)
        {
            LineConnector2 l = DrawLink(o);
            if (l != null && !links2.ContainsKey(o))
                links2[o] = l;
        }

        /// <summary>
        /// Returns null when the output's owner or target cannot be resolved from the event. An
        /// off-screen owner uses its cached FromX and FromY, and an off-screen target uses its node
        /// position.
        /// </summary>
        private LineConnector2 DrawLink(AdvOutput ao)
        {
            AdvNode owner = ao.GetOwner(selectedEvent);
            AdvNode target = ao.GetTarget(selectedEvent);
            if (owner == null || target == null)
            {
                return null;
            }
            
            RectTransform parentRectTransform = scrollingContent.transform as RectTransform;
            Vector3 scale = parentRectTransform.lossyScale;
            Vector3 pos = parentRectTransform.position;

            GameObject goOwner = nodeGOs.ContainsKey(owner) ? nodeGOs[owner] : null;
            GameObject goTarget = nodeGOs.ContainsKey(target) ? nodeGOs[target] : null;

            Vector2 fromPosition = new Vector2(ao.FromX, ao.FromY);
            Vector2 toPosition = new Vector2(target.PositionX, target.PositionY);
            if (goOwner != null)
            {
                GridItemManager gim = (owner as EditorNode).GetOutputGrid();

                GameObject goForAO = gim.GetGameObjectForData<AdvOutput>(ao);

                GameObject socketOut = goForAO.FindByName("SocketOut");

                // The socket's world position, converted into content space. It is cached on the
                // output as whole numbers so the line still has a start point while the owner is
                // off screen.
                Vector3 position = socketOut.transform.parent.TransformPoint(socketOut.transform.localPosition);
                fromPosition = scrollingContent.transform.InverseTransformPoint(position);
                ao.FromX = (int)fromPosition.x;
                ao.FromY = (int)fromPosition.y;
            }
            if (goTarget != null)
            {
                GameObject socketIn = goTarget.FindByName("SocketIn");
                Vector3 position = socketIn.transform.parent.TransformPoint(socketIn.transform.localPosition);
                toPosition = scrollingContent.transform.InverseTransformPoint(position);
            }

            string color = "XML_COLOR-EDITOR_CURVE_2";
            // A target with a filter gets the second colour key; both keys are resolved through
            // Globals.GetFactoryResult.
            if(ao.GetTarget(selectedEvent)!=null && ao.GetTarget(selectedEvent).HaveFilter())
            {
                color = "XML_COLOR-EDITOR_CURVE_3";
            }

            LineConnector2 lc;
            // An output already drawn keeps its line object, which is only moved and recoloured.
            if (existingConnectors.ContainsKey(ao))
            {
                lc = existingConnectors[ao];
                lc.Update(fromPosition, toPosition);
                lc.SetColor(Globals.GetFactoryResult<Color>(color));
            }
            else
            {
                lc = LineConnector2.Connect(fromPosition, toPosition, newLinkSource);
                lc.SetColor(Globals.GetFactoryResult<Color>(color));
                existingConnectors[ao] = lc;
            }
            return lc;
        }
        #endregion
        

        /// <summary>
        /// Ignores null. It optionally refreshes every node's temporary data, rebuilds this node's
        /// outputs, and redraws links only when asked.
        /// </summary>
        public void RedrawNode(AdvNode node, bool doTempDataUpdate = true, bool forceUpdateLinks = false)
        {
            if (node == null) return;

            if (doTempDataUpdate)
            {
                UpdateTemporaryAllNodeData();
            }

            EditorNode en = node as EditorNode;
            en.UpdateOutputs(true);

            if (forceUpdateLinks) //usually honored when connecting nodes
            {
                UpdateLinks();
            }
        }

        #region Events
        /// <summary>
        /// Finds the owner by reference equality in each node's output list and removes the
        /// output's line. If an owner is found, it drops the output and redraws the owner without
        /// updating links.
        /// </summary>
        private void RemoveOutput(object go, object data)
        {
            AdvOutput ao = data as AdvOutput;
            AdvNode owner = null;
            foreach (AdvNode n in selectedEvent.nodes)
            {
                if (n.outputs == null)
                {
                    continue;
                }
                int index = n.outputs.FindIndex(delegate (AdvOutput o) { return o == ao; });
                if (index >= 0)
                {
                    owner = n;
                    break;
                }
            }
            RemoveLink(ao);            

            if (owner != null)
            {
                owner.RemoveOutput(ao);
                RedrawNode(owner, true, false);
            }
        }

        /// <summary>
        /// Works only on existingConnectors; any links2 entry for the output remains.
        /// </summary>
        private void RemoveLink(AdvOutput ao)
        {
            if (existingConnectors.ContainsKey(ao))
            {
                existingConnectors[ao].Remove();
                existingConnectors.Remove(ao);
            }
        }

        private void StartLinking(object go, object data)
        {
            AdvOutput ao = data as AdvOutput;
            // Cleared first so a target reported in an earlier drag cannot connect this one.
            targetForConnection = null;            
            StartCoroutine(AnimateConnectingNodes(go as GameObject, ao));
        }

        /// <summary>
        /// Must be called by the frame in which the coroutine sees the button release, because the
        /// result is read only then.
        /// </summary>
        private void FinishLinking(object editorNode, object data)
        {
            targetForConnection = editorNode as AdvNode;
        }

        /// <summary>
        /// Removes the output's current line and draws a temporary one from its socket to the
        /// pointer until the left button is released. It then sets the target ID to the dropped-on
        /// node's ID, or to -1.
        /// </summary>
        private IEnumerator AnimateConnectingNodes(GameObject go, AdvOutput from)
        {
            Debug.LogWarning("Coroutine started");
            RemoveLink(from);

            GameObject outGO = go.FindByName("SocketOut");
            Vector3 worldPos = outGO.transform.parent.TransformPoint(outGO.transform.localPosition);
            Vector2 startPoint = scrollingContent.transform.InverseTransformPoint(worldPos);
            LineConnector2 lc = LineConnector2.Connect(startPoint, startPoint, newLinkSource);

            Debug.Log("Start :" + worldPos + " " + startPoint);

            while (true)
            {
                // Waits a frame before each check, so the loop ends on the first later frame in
                // which the left button goes up.
                yield return null;
                if (Input.GetMouseButtonUp(0))
                {
                    lc.Remove();
                    break;
                }
                // The socket position is recomputed every frame because the view can pan or zoom
                // during the drag.
                worldPos = outGO.transform.parent.TransformPoint(outGO.transform.localPosition);
                startPoint = scrollingContent.transform.InverseTransformPoint(worldPos);
                Vector3 pos = Input.mousePosition;
                Vector3 vPos = scrollingContent.transform.InverseTransformPoint(pos);
                lc.Update(startPoint, vPos);
            }
            Debug.Log("Coroutine setting up");
            if (from != null)
            {
                if (targetForConnection == null)
                {
                    Debug.Log("Disconnect");
                    from.targetID = -1;
                }
                else
                {
                    Debug.Log("Connect to " + targetForConnection.ID);
                    from.targetID = targetForConnection.ID;
                }
            }




            if (selectedEvent != null)
            {
                AdvNode owner = from.GetOwner(selectedEvent);
                AdvNode target = from.GetTarget(selectedEvent);

                // Only a link that resolves at both ends refreshes the two nodes' temporary data
                // and gets a permanent line.
                if (owner != null && target != null)
                {
                    owner.PrepareTemporaryData(selectedEvent);
                    target.PrepareTemporaryData(selectedEvent);
                    AddLinkConnection(from);
                }
            }
        }

        #endregion

        /// <summary>
        /// The single place where the event's temporary per-node data is refreshed, used on start,
        /// before building graphs and by RedrawNode.
        /// </summary>
        private void UpdateTemporaryAllNodeData()
        {
            selectedEvent.PrepareTemporaryData();
        }
    }
}
