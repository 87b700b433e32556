/*
 * Base for event-editor graph nodes; it binds a serializable node to the UI object that displays
 * it. UpdateEditorObject attaches the node to a spawned GameObject, then positions it, routes
 * every Button and Toggle click to ButtonClick, sets up the draggable header, fills the output
 * grid and wires the input socket. Drag callbacks write the final position back to PositionX and
 * PositionY. The button cases edit the node or its event and then ask the EventEditorGraph to
 * redraw. Subclasses add their own field bindings after calling the base and say whether outputs
 * need text.
 */
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Thea2.EventEditor;
using Thea2.Client;
using System;
using System.Xml.Schema;


namespace Thea2.Common
{

    using UnityEngine.Events;
    using static Thea2.Client.DynamicItem;

    public abstract class EditorNode : AdvNode
    {
        /// <summary>
        /// The UI object and graph this node is shown in; UpdateEditorObject sets both and
        /// ClearEditorObject drops both.
        /// </summary>
        protected GameObject source;
        protected EventEditorGraph screenParent;

        /// <summary>
        /// Output list found under source by the name OutputList. It stays null when the prefab has
        /// none, and UpdateOutputs then does nothing.
        /// </summary>
        GridItemManager gridItemManager;

        /// <summary>
        /// Whether outputs of this node type must carry text; adventure nodes return true and end
        /// nodes false.
        /// </summary>
        public abstract bool RequiresOutputText();
        public abstract bool ValidateOutputText(string s);

        /// <summary>
        /// Selectables under source keyed by their GameObject name, rebuilt by FindSelectables on
        /// each UpdateEditorObject.
        /// </summary>
        Dictionary<string, Selectable> selectables = new Dictionary<string, Selectable>();

        public EditorNode() { }

        public virtual void UpdateEditorObject(GameObject source, EventEditorGraph screenParent)
        {
            // Assigned first because FindSelectables, InitializeHeader and the lookups below all
            // search under source.
            this.source = source;
            this.screenParent = screenParent;

            // The local position comes from the stored coordinates; for example, PositionX 120 and
            // PositionY -40 give (120, -40, 0).
            source.transform.localPosition = new Vector3(PositionX, PositionY, 0f);

            FindSelectables();

            InitializeHeader();

            gridItemManager = PrinoVio.GameObjectUtils.FindByNameGetComponent<GridItemManager>(source, "OutputList", false);

            if (gridItemManager != null)
            {
                gridItemManager.SetMode(MODE.EditorNodeOutput);
                gridItemManager.pageSizeController = GridItemManager.PageSizeController.ScaleGridToFitAllItems;
                UpdateOutputs();
            }

            var socketIn = PrinoVio.GameObjectUtils.FindByNameGetComponent<Button>(source, "SocketIn", false);
            if (socketIn != null)
            {
                // Cleared first so repeated setup leaves a single click handler. A click raises
                // EventOutputLinkConnect with this node as the payload.
                socketIn.onClick.RemoveAllListeners();
                socketIn.onClick.AddListener(() =>
                {
                    Debug.Log("SocketIn caught");
                    PrinoVio.MHEventSystem.TriggerEvent(PrinoVio.EventNames.EventOutputLinkConnect, this);
                });
            }

            UpdateImage();
        }

        /// <summary>
        /// Destroys the display object and drops both references. A second call, or a call on a
        /// node never shown, does nothing.
        /// </summary>
        public void ClearEditorObject()
        {
            if (source != null)
            {
                UnityEngine.Object.Destroy(source);
                source = null;
                screenParent = null;
            }
        }

        protected virtual void InitializeHeader()
        {
            GameObject leadingText = PrinoVio.GameObjectUtils.FindByName(source, "Heading", false);
            // Reuses an EditorDraggableHeader already on the heading, so repeated setup doesn't
            // stack components.
            EditorDraggableHeader component = leadingText.GetComponent<EditorDraggableHeader>();
            if (component == null)
            {
                component = leadingText.AddComponent<EditorDraggableHeader>();
            }

            component.Initialize(source.transform as RectTransform, 1);
            // Drag start, move and end are forwarded to this node's handlers, which redraw through
            // the graph.
            component.dragStarted = new Callback(DragStarted);
            component.dragUpdate = new Callback(DragUpdate);
            component.dragEnd = new Callback(DragEnd);

            UpdateHeaderColor();
        }

        /// <summary>
        /// The color key depends on HaveModifiers. The text is the localized ToString result; for
        /// example, an adventure node with ID 7 looks up "7: UI_ADVENTURE_NODE".
        /// </summary>
        protected void UpdateHeaderColor()
        {
            TextMeshProUGUI heading = PrinoVio.GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(source, "HeadingLabel", false);
            if (heading != null)
            {
                string color = "XML_COLOR-EDITOR_CURVE_2";
                if (HaveModifiers())
                {
                    color = "XML_COLOR-EDITOR_CURVE_3";
                }
                heading.color = Globals.GetFactoryResult<Color>(color);

                heading.text = Thea2.General.Localization.Get(ToString());
            }
        }

        protected virtual void InitializeNew()
        {
            UpdateImage();
        }

        protected void FindSelectables()
        {
            // Includes inactive children. A later child with the same name replaces an earlier one
            // in the map.
            Selectable[] seletables = source.GetComponentsInChildren<Selectable>(true);
            selectables.Clear();
            foreach (var s in seletables)
            {
                selectables[s.name] = s;

                if (s is Button)
                {
                    Button button = s as Button;
                    // Runtime listeners are cleared before adding, so each control routes to
                    // ButtonClick once. For a Toggle, the new value is ignored and only its name
                    // matters.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() =>
                    {
                        ButtonClick(button);
                    });
                }
                else if (s is Toggle)
                {
                    Toggle button = s as Toggle;
                    button.onValueChanged.RemoveAllListeners();
                    button.onValueChanged.AddListener((bool a) =>
                    {
                        ButtonClick(button);
                    });
                }
            }
        }

        /// <summary>
        /// Dispatches on the clicked control's GameObject name. It returns true only for
        /// SetPhaseImage; the other cases act but return false, as does any unmatched name.
        /// </summary>
        protected virtual bool ButtonClick(Selectable s)
        {
            bool handled = false;
            switch (s.name)
            {
                case "SetPhaseImage":
                    EventEditorImage.OpenPopup(new Callback(SelectImage), null, screenParent, this.image);
                    handled = true;
                    break;
                case "ButtonAddNewOutput":
                    AddOutput();
                    // After the output is added, the graph is asked to redraw this node so the
                    // grid shows the new entry.
                    screenParent.RedrawNode(this, true, false);
                    break;
                case "ButtonRemoveImage":
                    SelectImage(null);
                    break;
                case "ButtonRemovePhase":

                    // Removes this node from the selected event, then redraws the whole graph
                    // rather than this node.
                    screenParent.selectedEvent.RemoveNode(this);
                    screenParent.RedrawGraph();
                    break;
                case "ButtonEnterLogicEditor":
                    EventEditorLogic.OpenPopup(this, new Callback(SetLogic), screenParent);
                    break;
                case "ButtonCloneNode":
                    // Cloning into the event being edited places the copy offset by +20 on both
                    // axes.
                    CloneToEvent(GetEvent());
                    screenParent.RedrawGraph();

                    break;
                    
                case "ButtonCloneToEvent":
                    // A popup picks a target event, and the choice is passed to CloneToEvent.
                    EventEditorCloneToModule.OpenPopup(new Callback(CloneToEvent), null, screenParent, typeof(AdvEvent));
                    break;
            }

            return handled;
        }

        /// <summary>
        /// Stores the texture's name, not the texture. Null or a non-Texture2D argument clears the
        /// image, which is how ButtonRemoveImage works.
        /// </summary>
        public void SelectImage(object obj)
        {
            Texture2D tex = obj as Texture2D;
            if (tex != null)
            {
                image = tex.name;
            }
            else
            {
                image = null;
            }
            UpdateImage();
        }

        /// <summary>
        /// The argument is ignored. The header color is recomputed because it depends on
        /// HaveModifiers, then the node is redrawn.
        /// </summary>
        public void SetLogic(object obj)
        {
            UpdateHeaderColor();
            screenParent.RedrawNode(this, true, true);
        }

        /// <summary>
        /// Looks up the EventImage RawImage each time; a node without one is left alone.
        /// </summary>
        public void UpdateImage()
        {
            RawImage img = PrinoVio.GameObjectUtils.FindByNameGetComponent<RawImage>(source, "EventImage", false);
            if (img != null)
            {
                img.texture = PrinoVio.ImageLibrary.GetTexture(PrinoVio.TextureAtlasses.Event, image);
            }
        }

        /// <summary>
        /// The event currently open in the graph; CloneToEvent compares against it to tell
        /// same-event clones apart.
        /// </summary>
        protected AdvEvent GetEvent()
        {
            return screenParent.selectedEvent;
        }

        public void DragStarted(object o)
        {
            screenParent.DragStarted();
        }

        /// <summary>
        /// Expects the boxed Vector3 end position. The int casts truncate toward zero, so (12.7,
        /// -3.9) stores 12 and -3.
        /// </summary>
        public void DragEnd(object o)
        {
            var pos = (Vector3)o;
            PositionX = (int)pos.x;
            PositionY = (int)pos.y;

            screenParent.RedrawNode(this);
        }

        /// <summary>
        /// Redraws during the drag without saving the position; only DragEnd writes it.
        /// </summary>
        public void DragUpdate(object o)
        {
            screenParent.RedrawNode(this, false);
        }

        /// <summary>
        /// Skipped when there is no grid or IsActive reports false. Otherwise the grid gets a new
        /// list built from outputs, or an empty list when outputs is null, so nodes without outputs
        /// still clear it.
        /// </summary>
        public void UpdateOutputs(bool lateUpdate = true)
        {
            if (gridItemManager == null || !gridItemManager.IsActive())
            {
                return;
            }

            if (outputs == null)
            {
                gridItemManager.UpdateGrid(new List<AdvOutput>(), this);
            }
            else
            {
                gridItemManager.UpdateGrid(new List<AdvOutput>(outputs), this);
            }
        }

        public GridItemManager GetOutputGrid() {
            return gridItemManager;
        }

        public GameObject GetDisplayObject()
        {
            return source;
        }


        /// <summary>
        /// Deep-copies the node through XmlSerializer using its runtime type, so subclass fields
        /// are kept. Only members XmlSerializer writes are copied, and source, screenParent and the
        /// grid are not public, so the copy has no display object. In the same event, a node at
        /// (100, 50) lands at (120, 70); in another event it lands at the origin. A null or
        /// non-AdvEvent argument does nothing.
        /// </summary>
        private void CloneToEvent(object o)
        {
            AdvEvent targetEvent = o as AdvEvent;
            if (targetEvent != null)
            {
                XmlSerializer serializer = new XmlSerializer(GetType());

                using (MemoryStream mstream = new MemoryStream())
                {
                    serializer.Serialize(mstream, this);
                    mstream.Position = 0;
                    var pos = targetEvent != GetEvent() ? Vector3.zero : new Vector3(PositionX + 20f, PositionY + 20f);
                    targetEvent.AddNode(serializer.Deserialize(mstream) as AdvNode, pos);
                }
            }
        }

	    /// <summary>
	    /// Replaces any existing outputs with a single blank AdvOutput; NodeAdventureEnd overrides
	    /// this to have none.
	    /// </summary>
	    public virtual void InitializeOutputs()
	    {
	        outputs = new List<AdvOutput>()
	        {
	            new AdvOutput()
	        };
	    }
    }
}
