/*
 * Fills reusable UI list rows and tooltip prefabs with game and editor data. The static Fill entry
 * point switches on a MODE value and passes the target GameObject, the source model and an
 * optional data argument to one private filler per mode. Each filler finds named child components
 * under the row and sets their text, textures, bar fills and active states. For editable modes, a
 * filler first clears old listeners or nulls the dropdown onChange delegate, restores the stored
 * value, and only then attaches a handler that writes user edits back into the source. Item
 * tooltips call the skill fillers directly, and the subskill root hands subskill lists to grid
 * managers set to the per-subskill modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PrinoVio;
using TMPro;
using System.Reflection;
using Thea2;
using Thea2.Client;
using Thea2.Common;
using Thea2.General;
using Thea2.EventEditor;

namespace Thea2.Client
{
    /// <summary>
    /// A holder for static fill routines with no fields of its own. Each call depends only on its
    /// arguments and on the hierarchy it searches under the given item.
    /// </summary>
    public class DynamicItem
    {
        /// <summary>
        /// Chooses which filler Fill runs, and several modes share one filler. MAX has no case in
        /// Fill, so passing it there only logs a warning. ItemTooltip passes MAX straight to the
        /// skill fillers, which never read the mode.
        /// </summary>
        public enum MODE { SimpleString, ModuleToggle, EventToggle, TagToggle, ImageSelectorToggle, EditorNodeOutput, LogicHeadingFilter,
                LogicHeadingNoInputFilter, LogicMakePublic, LogicScript, LogicScriptWithTag, LogicListSelect, ProfileSelection, InventoryEntityDisplay,
                InventoryTradeEntityDisplay,
                EquipCharacterList, EquipCharacterListLocked,
                ItemTooltip, ItemSubskillTooltip, ItemSubskillPassiveTooltip, NetSkillTooltip, ItemSkillTooltip, ItemSubskillTooltipRoot, MAX };

        /// <summary>
        /// item is the prefab instance to populate and source is the model it shows. data carries
        /// mode-specific context: an editor node, an entity list, an owner character, a script, a
        /// battlefield, a prefix string, or a node paired with a field name. A mode without a case
        /// falls through to default, which only logs a warning and leaves the row untouched.
        /// </summary>
        static public void Fill(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            switch (mode)
            {
                case MODE.SimpleString:
                    {
                        SimpleString(item, source, mode, data);
                    }
                    break;

                case MODE.ModuleToggle:
                    {
                        ModuleToggle(item, source, mode, data);
                    }
                    break;

                case MODE.EventToggle:
                    {
                        EventToggle(item, source, mode, data);
                    }
                    break;

                case MODE.TagToggle:
                    {
                        TagToggle(item, source, mode, data);
                    }
                    break;

                case MODE.ImageSelectorToggle: // when adding type of item it is also required to change GetImageName in ImageSelector 
                    {
                        ImageSelectorToggle(item, source, mode, data);
                    }
                    break;

                case MODE.EditorNodeOutput:
                    {
                        EditorNodeOutput(item, source, mode, data);
                    }
                    break;

                // Both heading modes share one filler, which checks the mode itself to decide
                // whether the name input is bound as well as the remove button.
                case MODE.LogicHeadingFilter:
                case MODE.LogicHeadingNoInputFilter:
                    {
                        LogicHeading(item, source, mode, data);
                    }
                    break;
                case MODE.LogicMakePublic:
                    {
                        LogicMakePublic(item, source, mode, data);
                    }
                    break;
                // Both script modes route here, but LogicScript only acts for LogicScriptWithTag,
                // so a plain LogicScript row is left as it was.
                case MODE.LogicScript:
                case MODE.LogicScriptWithTag:
                    {
                        LogicScript(item, source, mode, data);
                    }
                    break;

                case MODE.LogicListSelect:
                    {
                        LogicListSelect(item, source, mode, data);
                    }
                    break;
                case MODE.ProfileSelection:
                    {
                        ProfileSelection(item, source, mode, data);
                    }
                    break;
                case MODE.InventoryEntityDisplay:
                    {
                        InventoryEntityDisplay(item, source, mode, data);
                    }
                    break;
                case MODE.InventoryTradeEntityDisplay:
                    {
                        InventoryTradeEntityDisplay(item, source, mode, data);
                    }
                    break;
                // The locked and unlocked variants share one filler. The locked one differs only
                // in not handing equipped items to the slot drag handlers.
                case MODE.EquipCharacterList:
                case MODE.EquipCharacterListLocked:
                    {
                        EquipCharacterList(item, source, mode, data);
                    }
                    break;
                case MODE.ItemTooltip:
                    {
                        ItemTooltip(item, source, mode, data);
                    }
                    break;
                case MODE.ItemSubskillTooltip:
                    {
                        ItemSubskillTooltip(item, source, mode, data);
                    }
                    break;
                case MODE.ItemSubskillPassiveTooltip:
                    {
                        ItemSubskillPassiveTooltip(item, source, mode, data);
                    }
                    break;
                case MODE.NetSkillTooltip:
                    {
                        NetSkillTooltip(item, source, mode, data);
                    }
                    break;
                case MODE.ItemSkillTooltip:
                    {
                        ItemSkillTooltip(item, source, mode, data);
                    }
                    break;
                case MODE.ItemSubskillTooltipRoot:
                    {
                        ItemSubskillTooltipRoot(item, source, mode, data);
                    }
                    break;
                default:
                    {
                        Debug.LogWarning("Dynamic Item Mode unsupported " + mode);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the string element of an int/string pair in the Name label. A source of any other
        /// type leaves the row as it was.
        /// </summary>
        static void ProfileSelection(GameObject item, object source, MODE mode, object data)
        {
            var mt = source as Multitype<int, string>;
            if (mt != null)
            {
                var nameTxt = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");
                nameTxt.text = mt.t1;
            }
        }

        /// <summary>
        /// Writes a display name into the first TextMeshPro label found under the row: a module's
        /// or event's name, or the string itself. Any other source type leaves the label unchanged.
        /// </summary>
        static void SimpleString(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if (source is AdvModule)
            {
                var am = source as AdvModule;
                var text = item.GetComponentInChildren<TextMeshProUGUI>();
                text.text = am.name;
            }
            else if (source is AdvEvent)
            {
                var ae = source as AdvEvent;
                var text = item.GetComponentInChildren<TextMeshProUGUI>();
                text.text = ae.name;
            }
            else if (source is string)
            {
                var str = source as string;
                var text = item.GetComponentInChildren<TextMeshProUGUI>();
                text.text = str;
            }
        }

        /// <summary>
        /// Binds a module's allowToUse flag to the ToggleAllowToUse toggle. Listeners are cleared
        /// and isOn is set before the new listener is attached, so restoring the stored value does
        /// not mark the module dirty. Later clicks update the flag and report this module as dirty
        /// to the modules editor screen.
        /// </summary>
        static void ModuleToggle(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            var avm = source as AdvModule;

            var text = item.GetComponentInChildren<TextMeshProUGUI>();
            text.text = avm.name;

            var btnToggle = GameObjectUtils.FindByNameGetComponent<Toggle>(item, "ToggleAllowToUse");
            btnToggle.onValueChanged.RemoveAllListeners();
            btnToggle.isOn = avm.allowToUse;
            btnToggle.onValueChanged.AddListener(delegate (bool b)
            {
                avm.allowToUse = b;
                UIManager.GetScreenByClass<EventEditorModules>().MakeModuleDirty(avm);
            });
        }

        /// <summary>
        /// For EventToggle mode, shows an event's name, its id behind a localized prefix, and its
        /// image from the event atlas. It also binds allowToUse with the same clear, set, then
        /// listen order used for modules.
        /// </summary>
        static void EventToggle(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if (mode == MODE.EventToggle)
            {
                var ave = source as AdvEvent;

                var text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");
                text.text = ave.name;

                text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "ID");
                // The localized prefix is joined directly to the id with no separator added, so
                // any spacing has to come from the localized string.
                text.text = Localization.Get("UI_EVENT_ID") + ave.uniqueID;

                var btnToggle = GameObjectUtils.FindByNameGetComponent<Toggle>(item, "ToggleAllowToUse");
                btnToggle.onValueChanged.RemoveAllListeners();
                btnToggle.isOn = ave.allowToUse;
                btnToggle.onValueChanged.AddListener(delegate (bool b)
                {
                    ave.allowToUse = b;
                    // The events screen's dirty call is given null here rather than the event,
                    // unlike the module toggle, which passes its module.
                    UIManager.GetScreenByClass<EventEditorEvents>().MakeModuleDirty(null);
                });


                var ri = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "EventImage");
                ri.texture = ImageLibrary.GetTexture(TextureAtlasses.Event, ave.GetEventImageName());
            }
        }

        /// <summary>
        /// In TagToggle mode, shows the tag's dbName in the first TextMeshPro label under the row.
        /// </summary>
        static void TagToggle(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if (mode == MODE.TagToggle)
            {
                var avm = source as DBDef.Tag;

                var text = item.GetComponentInChildren<TextMeshProUGUI>();
                text.text = avm.dbName;
            }
        }

        /// <summary>
        /// Shows a Texture2D in the Image child and the texture's own asset name in the Name label.
        /// </summary>
        static void ImageSelectorToggle(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if(mode == MODE.ImageSelectorToggle)
            {
                var texture = source as Texture2D;

                {
                    var ri = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Image");
                    ri.texture = texture;
                }
                {
                    var tf = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");
                    tf.text = texture.name;
                }
            }
        }

        /// <summary>
        /// Binds one output row of an event editor node. The remove and socket buttons raise events
        /// carrying the row and the output. An optional name field is validated live against the
        /// EditorNode passed as data. Two dropdowns map enum names back to the output's difficulty
        /// and group hints. A source that is not an AdvOutput returns at once, leaving the row
        /// untouched.
        /// </summary>
        static void EditorNodeOutput(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            var ao = source as AdvOutput;
            if (ao == null)
                return;

            // Clicking remove raises EventOutputRemove with both the row GameObject and the output
            // object as arguments.
            var btnRemove = GameObjectUtils.FindByNameGetComponent<Button>(item, "ButtonRemove");
            btnRemove.onClick.RemoveAllListeners();
            btnRemove.onClick.AddListener(delegate {
                MHEventSystem.TriggerEvent(EventNames.EventOutputRemove, item, source);
            });

            // ///////////////////////////////
            // input field functionality
            var inputField = GameObjectUtils.FindByNameGetComponent<TMP_InputField>(item, "InputField", true);
            var tf = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(inputField.gameObject, "Text");

            var node = data as EditorNode;

            if(inputField != null)
            {
                inputField.onValueChanged.RemoveAllListeners();

                // The node decides whether its outputs carry a text name. When it does not, the
                // field is hidden, no listener is attached and ao.name is left as stored.
                var requires = node.RequiresOutputText();
                inputField.gameObject.SetActive(requires);
                if (requires)
                {
                    // A null or empty name clears the field but does not touch the text color, so
                    // the color stays as this row last had it until the user types.
                    if (string.IsNullOrEmpty(ao.name))
                    {
                        inputField.text = string.Empty;
                    }
                    else
                    {
                        inputField.text = ao.name;
                        // A name that passes the node's validation gets the fixed RGB color below;
                        // one that fails gets red. The listener repeats the same expression, so
                        // the color follows every edit.
                        tf.color = node.ValidateOutputText(ao.name) ? new UnityEngine.Color(0.886f, 0.718f, 0.478f) : Color.red;
                    }

                    // Each change writes straight into ao.name, so the model already holds partial
                    // text while the user is still typing.
                    inputField.onValueChanged.AddListener(delegate (string s) {
                        ao.name = s;
                        tf.color = node.ValidateOutputText(ao.name) ? new UnityEngine.Color(0.886f, 0.718f, 0.478f) : Color.red;
                    });
                }
            }

            // ///////////////////////////////
            // socket functionality
            btnRemove = GameObjectUtils.FindByNameGetComponent<Button>(item, "SocketOut");
            // btnRemove now holds the SocketOut button. Its listeners are cleared before the link
            // handler is added, so a reused row raises EventOutputLink once per click.
            btnRemove.onClick.RemoveAllListeners();
            btnRemove.onClick.AddListener(delegate {
                MHEventSystem.TriggerEvent(EventNames.EventOutputLink, item, source);
            });

            // ///////////////////////////////
            // difficulty hint dropdown
            var ddf = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(item, "DropdownDifficultyHint");
            // onChange is nulled before the options are rebuilt from the DifficultyHint enum and
            // the stored value is selected. The handler is attached only after that, so setup does
            // not run it. The selection is made by the enum's integer value.
            ddf.onChange = null;
            ddf.SetOptions(typeof(AdvOutput.DifficultyHint));
            ddf.SelectOption((int)ao.difficulty, true);
            ddf.onChange = delegate (System.Object obj)
            {
                var str = obj as string;

                try
                {
                    // A null selection maps to None; any other string is parsed as an enum member
                    // name. A string that does not parse makes Enum.Parse throw, which is logged
                    // and leaves difficulty as it was.
                    if (str == null)
                    {
                        ao.difficulty = AdvOutput.DifficultyHint.None;
                    }
                    else
                    {
                        var dh = (AdvOutput.DifficultyHint)System.Enum.Parse(typeof(AdvOutput.DifficultyHint), str);
                        ao.difficulty = dh;
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("[ERROR]" + ex);
                }
            };

            // The dialogue group dropdown repeats the same null, rebuild, select, then attach
            // order, this time for GroupHint, with the same None and parse-failure handling.
            ddf = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(item, "DropdownDialogueGroup");
            ddf.onChange = null;
            ddf.SetOptions(typeof(AdvOutput.GroupHint));
            ddf.SelectOption((int)ao.group, true);
            ddf.onChange = delegate (System.Object obj)
            {
                var str = obj as string;

                try
                {
                    if (str == null)
                    {
                        ao.group = AdvOutput.GroupHint.None;
                    }
                    else
                    {
                        var dh = (AdvOutput.GroupHint)System.Enum.Parse(typeof(AdvOutput.GroupHint), str);
                        ao.group = dh;
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("[ERROR]" + ex);
                }
            };
        }

        /// <summary>
        /// In LogicHeadingFilter mode it binds the logic's name to the InputField. In both heading
        /// modes it binds the remove button, which raises LogicRemoveButton with the source passed
        /// twice: once as given and once cast to LogicBase.
        /// </summary>
        static void LogicHeading(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if(mode == MODE.LogicHeadingFilter)
            {
                var alb = source as Thea2.Common.LogicBase;

                var inputField = GameObjectUtils.FindByNameGetComponent<TMP_InputField>(item, "InputField");
                inputField.onValueChanged.RemoveAllListeners();
                // A null name shows as an empty field. The listener was removed first, so this
                // assignment cannot write back into alb.name.
                if(alb.name != null)
                {
                    inputField.text = alb.name;
                }
                else
                {
                    inputField.text = string.Empty;
                }
                inputField.onValueChanged.AddListener(delegate (string s) {
                    alb.name = inputField.text;
                });
            }

            if(mode == MODE.LogicHeadingFilter || mode == MODE.LogicHeadingNoInputFilter)
            {
                var alb = source as Thea2.Common.LogicBase;

                var btnRemove = GameObjectUtils.FindByNameGetComponent<Button>(item, "ButtonRemove");

                // Listeners are cleared first, so reusing the same entry keeps a single remove
                // handler.
                btnRemove.onClick.RemoveAllListeners();
                btnRemove.onClick.AddListener(delegate
                {
                    MHEventSystem.TriggerEvent(EventNames.LogicRemoveButton, source, alb);
                });
            }
        }

        /// <summary>
        /// Binds the logic's makePublic flag to ToggleButton and sets the label's localized text.
        /// Listeners are cleared and isOn is restored before the new listener is added, so the
        /// restore does not change the flag.
        /// </summary>
        static void LogicMakePublic(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if(mode == MODE.LogicMakePublic)
            {
                var alb = source as Thea2.Common.LogicBase;

                var toggle = GameObjectUtils.FindByNameGetComponent<Toggle>(item, "ToggleButton");
                toggle.onValueChanged.RemoveAllListeners();
                toggle.isOn = alb.makePublic;
                toggle.onValueChanged.AddListener(delegate (bool b) {
                    alb.makePublic = b;
                });

                var text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Label");
                text.text = Localization.Get("UI_MAKE_PUBLIC");
            }
        }

        /// <summary>
        /// Only for LogicScriptWithTag. data must be a string prefix used to list script functions
        /// whose names start with it. The chosen function's ScriptAttribute decides which database
        /// keys are offered as tags, and a free-text parameter field is bound too. Changing the
        /// script runs this method again, so the tag list is rebuilt for the new function.
        /// </summary>
        static void LogicScript(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            if(mode == MODE.LogicScriptWithTag)
            {
                var scriptPrefix = data as string;
                if(scriptPrefix == null)
                {
                    // Without a prefix the method stops here after logging, so none of the
                    // dropdowns or the field are set up.
                    Debug.LogError("[ERROR]Script prefix is not set");
                    return;
                }

                // get source logic behaviour file
                var lb = source as Thea2.Common.LogicBase;

                // Creates the call holder the first time the row is shown, so the handlers below
                // can write into it. This changes the source object even if the user edits
                // nothing.
                if (lb.scriptCallWithTag == null)
                {
                    lb.scriptCallWithTag = new ScriptCallWithTag();
                }
                // script functions

                var scriptNames = Globals.GetFunctionsStarting(scriptPrefix);

                var scrDDF = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(item, "Script");
                scrDDF.onChange = null;
                scrDDF.SetOptions(new List<string>(scriptNames), true);
                // scriptCallWithTag is non-null here because of the creation just above.
                if(lb.scriptCallWithTag != null)
                {
                    scrDDF.SelectOption(lb.scriptCallWithTag.scriptName, false);
                }
                scrDDF.onChange = delegate (System.Object obj)
                {
                    // Stores the dropdown's current selection rather than the callback argument,
                    // then refills the whole row. On that second run, onChange is nulled and
                    // reassigned and the field listeners are cleared, so handlers do not pile up.
                    lb.scriptCallWithTag.scriptName = scrDDF.GetSelection();

                    LogicScript(item, source, mode, data);
                };

                // tag options
                var tagDDF = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(item, "Tag");

                // find our function
                var nnsq = new List<string>();
                // The placeholder is the first tag option. The tag handler stores any string found
                // in this list, so picking the placeholder writes the placeholder text itself into
                // tag rather than null.
                nnsq.Add("---");

                // When the lookup by the stored script name returns null, only the placeholder is
                // offered as a tag.
                var fi = Globals.GetFunction(lb.scriptCallWithTag.scriptName);
                if(fi != null)
                {
                    // Each ScriptAttribute on the function that has a parameterExpected type adds
                    // the keys of the database instances of that type. Several such attributes
                    // append their keys in order, and duplicates are kept.
                    var cas = fi.GetCustomAttributes(false);
                    foreach (var f in cas)
                    {
                        if (f is GameScript.ScriptAttribute)
                        {
                            var sc = f as GameScript.ScriptAttribute;
                            // for every needed parameter create selection
                            if(sc.parameterExpected != null)
                            {
                                var ttt = sc.parameterExpected;
                                var types = Globals.GetTypeInstancesDictionaryFromDB_ByType(ttt);
                                nnsq.AddRange(types.Keys);
                            }
                        }
                    }
                }
                

                tagDDF.onChange = null;
                tagDDF.SetOptions(nnsq, true);
                if(lb.scriptCallWithTag != null)
                {
                    tagDDF.SelectOption(lb.scriptCallWithTag.tag, true);
                }

                tagDDF.onChange = delegate (System.Object obj)
                {
                    // clear the tag in all cases
                    // this way user can pass "---" as tag
                    // backward compatibility - we check if the string is valid
                    if(nnsq.Contains(tagDDF.GetSelection()))
                    {
                        lb.scriptCallWithTag.tag = tagDDF.GetSelection();
                    }
                    else
                    {
                        lb.scriptCallWithTag.tag = null;
                    }
                };

                var inputField = GameObjectUtils.FindByNameGetComponent<TMP_InputField>(item, "InputField", true);
                inputField.onValueChanged.RemoveAllListeners();
                // A null parameter shows as an empty field. The listener is added after the text
                // is set, so showing the stored value does not rewrite it.
                if (lb.scriptCallWithTag.parameter != null)
                {
                    inputField.text = lb.scriptCallWithTag.parameter;
                }
                else
                {
                    inputField.text = string.Empty;
                }
                inputField.onValueChanged.AddListener(delegate (string s) {
                    lb.scriptCallWithTag.parameter = inputField.text;
                });
            }
        }

        /// <summary>
        /// Binds a string field of the source, named at runtime, to a dropdown of the list names
        /// that the node's parent event offers. The options are rebuilt just before each opening so
        /// newly added lists appear. On change, the selection is checked against the current lists:
        /// a listed name is written by reflection, and anything else, such as the placeholder,
        /// writes null.
        /// </summary>
        static void LogicListSelect(GameObject item, System.Object source, MODE mode, System.Object data = null)
        {
            // data pairs the editor node with the name of the field on source that receives the
            // chosen list name.
            var args = data as Multitype<AdvNode, string>;
            if(args == null)
            {
                Debug.LogError("[ERROR]it is expected, that provided data is a multitype of node and field name in source object which is updated when change occurs");
            }

            var node = args.t0;
            var ae = node.GetParentEvent();

            // query current options
            var lists = ae.GetAvaliableListNames(node);

            // list dropdown
            var listDropdown = item.GetComponent<DropDownFilters>();
            if (listDropdown == null)
            {
                listDropdown = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(item, "DropdownSearch");
            }
            // Both delegates are cleared before SetOptions and the pre-selection below, so setup
            // does not run the change or refresh handlers.
            listDropdown.onPreOpen = null;
            listDropdown.onChange = null;
            // Capacity is one more than the list count to leave room for the placeholder. For
            // example, lists A and B give the options ---, A, B.
            var sl = new List<string>(lists.Count + 1);
            sl.Add("---");
            sl.AddRange(lists);
            listDropdown.SetOptions(sl, true);
            // Queries the event again each time the dropdown is about to open, so the options
            // match the lists that exist at that moment rather than at fill time.
            listDropdown.onPreOpen = delegate (System.Object obj) {
                // query current options
                var lists2 = ae.GetAvaliableListNames(node);

                var sl2 = new List<string>(lists2.Count + 1);
                sl2.Add("---");
                sl2.AddRange(lists2);
                listDropdown.SetOptions(sl2, false);
            };
            

            // pre-select
            var fi = source.GetType().GetField(args.t1);
            if (fi == null)
            {
                Debug.LogError("[ERROR]Cannot find field: " + args.t1 + " for " + source + " and " + item);
            }
            var selectedListName = fi.GetValue(source) as string;
            
            // A null or empty stored value pre-selects the placeholder.
            if (!string.IsNullOrEmpty(selectedListName))
            {
                listDropdown.SelectOption(selectedListName, true);
            }
            else
            {
                listDropdown.SelectOption("---", true);
            }

            // link selection to behavior file
            listDropdown.onChange = delegate (System.Object obj) {
                var s = obj as string;

                // query current options
                var lists2 = ae.GetAvaliableListNames(node);
                if (lists2.Contains(s))
                {
                    fi.SetValue(source, s);
                }
                else
                {
                    fi.SetValue(source, null);
                }
            };

            var prefix = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Label");
            if (prefix != null)
            {
                // The label shows the field name in upper case using the current culture, so a
                // field named list shows LIST.
                prefix.text = args.t1.ToUpper();
            }
        }

        // /////////////////////////////////////////////////
        // 
        // Displays entity of the trade list
        // it is special, beacuse it allows to select to or
        // show the price of trade items
        static void InventoryTradeEntityDisplay(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            // Only ClientEntity sources are drawn; any other source leaves the row unchanged. All
            // children are looked up first, then one branch sets the row up for a character and
            // the other for an item.
            var ce = source as ClientEntity;
            if (ce != null)
            {
                // ///////////////////
                // Owner
                var owner = GameObjectUtils.FindByName(item, "Owner"); // owner line
                // The Name label inside the owner line; only the item branch writes it, and only
                // for owned items.
                var text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");
                
                var stat = GameObjectUtils.FindByName(item, "CharNameBg");
                var charName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "CharName");

                // ///////////////////
                // Quantity for non-characters
                var quantity = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Quantity");

                // ///////////////////
                // Image
                var image = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ItemImage");

                // ///////////////////
                // items has one or two handed displayed
                var oneH = GameObjectUtils.FindByNameGetComponent<Image>(item, "1Handed");
                var twoH = GameObjectUtils.FindByNameGetComponent<Image>(item, "2Handed");

                // class icon for characters
                var classIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ClassIcon");

                // ///////////////////
                // hp bars
                var hp = GameObjectUtils.FindByName(item, "HP");
                var healthFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Health");
                var willFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Will");
                var faithFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Faith");

                // ///////////////////
                // extra sign for resources
                var typeItem = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TypeListItem");
                var improved = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ImprovedIcon");
                var wild = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "WildIcon");

                // ///////////////////
                // it we display trade list then we also have a price
                // to override quantity for selected items,
                // however in 99% it is just a quantity of goods
                var quantityToTrade = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>(item, "ValueBg");

                // The price comes from GetValue with data cast to a script. Any data of another
                // type becomes null through the as cast before the call.
                quantityToTrade.text = ce.GetValue(data as DBDef.Script).ToString(); // data is a script, so the price can be evaluated;

                // for any entity type we need someone who has it
                // player showing start of the item line
                var player = GameObjectUtils.FindByNameGetComponent<Image>(item, "Player");
                // The player strip is hidden when the owning group has no data or a negative owner
                // id, and also when fewer than two players are listed. Otherwise it is shown in
                // that player's network color.
                var csc = ClientGroupData.GetFor(ce.GroupOwner);
                if (player != null)
                {
                    if (csc == null || csc.GetOwnerID() < 0)
                    {
                        player.gameObject.SetActive(false);
                    }
                    else
                    {
                        // don't show player name if we have only one player
                        if (ConnectionManager.GetPlayerList().playerIDs.Count < 2)
                        {
                            player.gameObject.SetActive(false);
                        }
                        else
                        {
                            player.gameObject.SetActive(true);

                            var netColor = ConnectionManager.GetPlayerList().GetColor(csc.GetOwnerID());
                            // When no color is registered for the owner, the strip is shown but
                            // keeps the color it last had.
                            if (netColor != null)
                            {
                                player.color = netColor.GetColor();
                            }
                        }
                    }
                }

                // differentiate character, item and resurce
                if (ce is ClientEntityCharacter)
                {
                    // Characters hide the owner line, quantity, hand markers, type icon and
                    // quality icons. They show the class icon, the name plate and the three bars.
                    owner.gameObject.SetActive(false);
                    quantity.gameObject.SetActive(false);

                    oneH.gameObject.SetActive(false);
                    twoH.gameObject.SetActive(false);

                    classIcon.gameObject.SetActive(true);
                    stat.gameObject.SetActive(true);

                    hp.gameObject.SetActive(true);

                    typeItem.gameObject.SetActive(false);
                    improved.gameObject.SetActive(false);
                    wild.gameObject.SetActive(false);

                    var masterwork = GameObjectUtils.FindByName(item, "MasterworkIcon");
                    if(masterwork != null)
                    {
                        masterwork.SetActive(false);
                    }

                    var trash = GameObjectUtils.FindByName(item, "TrashIcon");
                    if(trash != null)
                    {
                        trash.SetActive(false);
                    }

                    image.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, ce.GetGraphicName());
                    classIcon.texture = ImageLibrary.GetTexture(TextureAtlasses.Classes, ce.GetDescriptionInfo().iconName);

                    charName.text = ce.GetName();
                    var hw = ce.GetAttribute(DBDef.TAG.HEALTH_PHYSICAL);
                    var mhw = ce.GetAttribute(DBDef.TAG.MAX_HEALTH_PHYSICAL);
                    var mw = ce.GetAttribute(DBDef.TAG.HEALTH_MENTAL);
                    var mmw = ce.GetAttribute(DBDef.TAG.MAX_HEALTH_MENTAL);
                    var fw = ce.GetAttribute(DBDef.TAG.HEALTH_SPIRIT);
                    var mfw = ce.GetAttribute(DBDef.TAG.MAX_HEALTH_SPIRIT);
                    // Each ratio stays fixed-point until ToFloat and is then clamped to 0..1. A
                    // zero maximum gives an empty bar instead of a division by zero. For example,
                    // health 15 of 20 gives 0.75, and 25 of 20 clamps to 1.
                    healthFill.fillAmount = mhw == 0 ? 0 : Mathf.Clamp01((hw / mhw).ToFloat());
                    willFill.fillAmount = mmw == 0 ? 0 : Mathf.Clamp01((mw / mmw).ToFloat());
                    faithFill.fillAmount = mfw == 0 ? 0 : Mathf.Clamp01((fw / mfw).ToFloat());
                }
                else
                {
                    // Any entity that is not a character is handled as an item.
                    var cei = ce as ClientEntityItem;

                    quantity.gameObject.SetActive(true);

                    stat.gameObject.SetActive(false);
                    classIcon.gameObject.SetActive(false);

                    hp.gameObject.SetActive(false);

                    image.texture = ImageLibrary.GetTexture(TextureAtlasses.Items, cei.GetGraphicName());
                    // Clears the class texture left over from a previous character shown in this
                    // reused row.
                    classIcon.texture = null;

                    typeItem.gameObject.SetActive(true);

                    var masterwork = GameObjectUtils.FindByName(item, "MasterworkIcon");
                    if (masterwork != null)
                    {
                        masterwork.SetActive(cei.GetAttribute(DBDef.TAG.MASTERPIECE_QUALITY) > 0);
                    }

                    var trash = GameObjectUtils.FindByName(item, "TrashIcon");
                    if(trash != null)
                    {
                        trash.SetActive(cei.GetAttribute(DBDef.TAG.TRASH_QUALITY) > 0);
                    }

                    // Here the recipe is fetched from the database by RecipeDBID, while the plain
                    // inventory row asks the item for its recipe.
                    var rec = Globals.GetInstanceFromDB(cei.RecipeDBID);
                    if (rec is DBDef.ItemRecipe)
                    {
                        var itemRec = rec as DBDef.ItemRecipe;

                        // Counts the hand slots among the recipe's allowed slots. Exactly one hand
                        // slot shows the one-handed marker, and two show the two-handed marker;
                        // for example, LeftHand plus RightHand gives 2. Any other count shows
                        // neither. A recipe that is not an ItemRecipe leaves both markers as the
                        // row last had them.
                        int counter = 0;
                        if(itemRec.inventorySlot != null)
                        {
                            foreach(var inventorySlot in itemRec.inventorySlot)
                            {
                                if(inventorySlot == DBDef.EInventorySlot.LeftHand || inventorySlot == DBDef.EInventorySlot.RightHand)
                                {
                                    ++counter;
                                }
                            }
                        }

                        oneH.gameObject.SetActive(counter == 1);
                        twoH.gameObject.SetActive(counter == 2);
                    }

                    // The resource type shows at most one of the improved and wild icons. A null
                    // resource or Normal hides both, and a type matched by no branch leaves both
                    // as they were.
                    var res = cei.GetResource();
                    if(res == null || res.resourceType == DBDef.EResourceType.Normal)
                    {
                        improved.gameObject.SetActive(false);
                        wild.gameObject.SetActive(false);
                    }
                    else if(res.resourceType == DBDef.EResourceType.Improved)
                    {
                        improved.gameObject.SetActive(true);
                        wild.gameObject.SetActive(false);
                    }
                    else if(res.resourceType == DBDef.EResourceType.Wild)
                    {
                        improved.gameObject.SetActive(false);
                        wild.gameObject.SetActive(true);
                    }


                    // Food wins over fuel for the type icon. An item with neither hides the icon
                    // that was switched on a few lines earlier.
                    if (ce.GetAttribute(DBDef.TAG.FOOD) > FInt.ZERO)
                    {
                        typeItem.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)DBDef.TAG.FOOD).descriptionInfo.iconName);
                    }
                    else if (ce.GetAttribute(DBDef.TAG.FUEL) > FInt.ZERO)
                    {
                        typeItem.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)DBDef.TAG.FUEL).descriptionInfo.iconName);
                    }
                    else
                    {
                        typeItem.gameObject.SetActive(false);
                    }

                    // position is in the middle if its all we show
                    if (cei.Owner > 0)
                    {
                        owner.gameObject.SetActive(true);

                        text.text = cei.AlternativeOwnerName;

                        if (cei.Count == 1)
                        {
                            quantity.text = string.Empty;
                        }
                        else
                        {
                            quantity.text = "x" + cei.Count;
                        }
                    }
                    else
                    {
                        owner.gameObject.SetActive(false);
                        quantity.text = "x" + cei.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same character and item layout as the trade row, but without a price, player
        /// strip, name plate or improved and wild icons. For owned items, the owner's name comes
        /// from looking up the entity list passed as data by id, not from a name stored on the
        /// item.
        /// </summary>
        static void InventoryEntityDisplay(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            var ce = source as ClientEntity;
            var charData = data as List<ClientEntity>;
            if (ce != null)
            {
                // ///////////////////
                // Owner
                var owner = GameObjectUtils.FindByName(item, "Owner");
                var text = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Name");

                // ///////////////////
                // Quantity for non-characters
                var quantity = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Quantity");

                // ///////////////////
                // Image
                var image = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ItemImage");

                // ///////////////////
                // items has one or two handed displayed
                var oneH = GameObjectUtils.FindByNameGetComponent<Image>(item, "1Handed");
                var twoH = GameObjectUtils.FindByNameGetComponent<Image>(item, "2Handed");

                // class icon for characters
                var classIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ClassIcon");

                // ///////////////////
                // hp bars
                var hp = GameObjectUtils.FindByName(item, "HP");
                var healthFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Health");
                var willFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Will");
                var faithFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Faith");

                // ///////////////////
                // extra sign for resources
                var typeItem = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TypeListItem");

                // differentiate character, item and resurce
                if (ce is ClientEntityCharacter)
                {
                    owner.gameObject.SetActive(false);
                    quantity.gameObject.SetActive(false);

                    oneH.gameObject.SetActive(false);
                    twoH.gameObject.SetActive(false);

                    classIcon.gameObject.SetActive(true);

                    hp.gameObject.SetActive(true);

                    typeItem.gameObject.SetActive(false);

                    var masterwork = GameObjectUtils.FindByName(item, "MasterworkIcon");
                    if (masterwork != null)
                    {
                        masterwork.SetActive(false);
                    }

                    var trash = GameObjectUtils.FindByName(item, "TrashIcon");
                    if (trash != null)
                    {
                        trash.SetActive(false);
                    }

                    image.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, ce.GetGraphicName());
                    classIcon.texture = ImageLibrary.GetTexture(TextureAtlasses.Classes, ce.GetDescriptionInfo().iconName);

                    // Attributes are converted to whole numbers before dividing, unlike the trade
                    // row, which divides fixed-point values. For example, 3 of 4 gives 0.75, and a
                    // zero maximum gives an empty bar.
                    var hw = ce.GetAttribute(DBDef.TAG.HEALTH_PHYSICAL).ToInt();
                    var mhw = ce.GetAttribute(DBDef.TAG.MAX_HEALTH_PHYSICAL).ToInt();
                    var mw = ce.GetAttribute(DBDef.TAG.HEALTH_MENTAL).ToInt();
                    var mmw = ce.GetAttribute(DBDef.TAG.MAX_HEALTH_MENTAL).ToInt();
                    var fw = ce.GetAttribute(DBDef.TAG.HEALTH_SPIRIT).ToInt();
                    var mfw = ce.GetAttribute(DBDef.TAG.MAX_HEALTH_SPIRIT).ToInt();
                    healthFill.fillAmount = mhw == 0 ? 0 : Mathf.Clamp01((float)hw / (float)mhw);
                    willFill.fillAmount = mmw == 0 ? 0 : Mathf.Clamp01((float)mw / (float)mmw);
                    faithFill.fillAmount = mfw == 0 ? 0 : Mathf.Clamp01((float)fw / (float)mfw);
                }
                else
                {
                    var cei = ce as ClientEntityItem;

                    quantity.gameObject.SetActive(true);

                    classIcon.gameObject.SetActive(false);

                    hp.gameObject.SetActive(false);

                    image.texture = ImageLibrary.GetTexture(TextureAtlasses.Items, cei.GetGraphicName());
                    classIcon.texture = null;

                    typeItem.gameObject.SetActive(true);

                    var masterwork = GameObjectUtils.FindByName(item, "MasterworkIcon");
                    if (masterwork != null)
                    {
                        masterwork.SetActive(cei.GetAttribute(DBDef.TAG.MASTERPIECE_QUALITY) > 0);
                    }

                    var trash = GameObjectUtils.FindByName(item, "TrashIcon");
                    if (trash != null)
                    {
                        trash.SetActive(cei.GetAttribute(DBDef.TAG.TRASH_QUALITY) > 0);
                    }

                    // The recipe comes from the item itself here. Any recipe that is not an
                    // ItemRecipe leaves the hand markers as the row last had them.
                    var rec = cei.GetRecipe();
                    if (rec is DBDef.ItemRecipe)
                    {
                        var itemRec = rec as DBDef.ItemRecipe;

                        int counter = 0;
                        if (itemRec.inventorySlot != null)
                        {
                            foreach (var inventorySlot in itemRec.inventorySlot)
                            {
                                if (inventorySlot == DBDef.EInventorySlot.LeftHand || inventorySlot == DBDef.EInventorySlot.RightHand)
                                {
                                    ++counter;
                                }
                            }
                        }

                        oneH.gameObject.SetActive(counter == 1);
                        twoH.gameObject.SetActive(counter == 2);
                    }

                    if (ce.GetAttribute(DBDef.TAG.FOOD) > FInt.ZERO)
                    {
                        typeItem.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)DBDef.TAG.FOOD).descriptionInfo.iconName);
                    }
                    else if (ce.GetAttribute(DBDef.TAG.FUEL) > FInt.ZERO)
                    {
                        typeItem.texture = AssetManager.GetTexture(TextureAtlasses.Tags, ((DBDef.Tag)DBDef.TAG.FUEL).descriptionInfo.iconName);
                    }
                    else
                    {
                        typeItem.gameObject.SetActive(false);
                    }


                    // position is in the middle if its all we show
                    if (cei.Owner > 0)
                    {
                        // Without the entity list, an owned item stops here after logging. The
                        // owner line and quantity then keep whatever this row last showed.
                        if (charData == null)
                        {
                            Debug.LogError("[ERROR]Missing character data which can be used eg to show item owners");
                            return;
                        }

                        owner.gameObject.SetActive(true);

                        // try to find character who owns dropped item
                        var cc = charData.Find(o => o.Id == cei.Owner);
                        if (cc == null)
                        {
                            Debug.LogError("[ERROR]No character for the item");
                        }
                        else
                        {
                            text.text = cc.GetName();
                        }

                        if (cei.Count == 1)
                        {
                            quantity.text = string.Empty;
                        }
                        else
                        {
                            quantity.text = "x" + cei.Count;
                        }
                    }
                    else
                    {
                        owner.gameObject.SetActive(false);
                        quantity.text = "x" + cei.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Fills one character card for the equipment screen: portrait, class icon, three bars,
        /// name, seven equipment slots and the weight total. data must be the entity list that
        /// holds the equipped items, because a slot only stores an item id.
        /// </summary>
        static void EquipCharacterList(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            var cc = source as ClientEntityCharacter;
            var charData = data as List<ClientEntity>;

            var mainImage = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "CharacterIcon");
            
            var classIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ClassIcon");
            
            var hp = GameObjectUtils.FindByName(item, "HP");
            var healthFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Physical");
            var willFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Mental");
            var faithFill = GameObjectUtils.FindByNameGetComponent<Image>(hp, "Spiritual");

            var charName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "CharacterName");

            mainImage.texture = ImageLibrary.GetTexture(TextureAtlasses.CharacterIcon, cc.GetGraphicName());
            classIcon.texture = ImageLibrary.GetTexture(TextureAtlasses.Classes, cc.GetDescriptionInfo().iconName);

            // character health values
            {
                var hw = cc.GetAttribute(DBDef.TAG.HEALTH_PHYSICAL).ToInt();
                var mhw = cc.GetAttribute(DBDef.TAG.MAX_HEALTH_PHYSICAL).ToInt();
                var mw = cc.GetAttribute(DBDef.TAG.HEALTH_MENTAL).ToInt();
                var mmw = cc.GetAttribute(DBDef.TAG.MAX_HEALTH_MENTAL).ToInt();
                var fw = cc.GetAttribute(DBDef.TAG.HEALTH_SPIRIT).ToInt();
                var mfw = cc.GetAttribute(DBDef.TAG.MAX_HEALTH_SPIRIT).ToInt();
                // A zero maximum gives an empty bar; otherwise the whole-number ratio is clamped
                // to 0..1, so 10 of 40 gives 0.25.
                healthFill.fillAmount = mhw == 0 ? 0 : Mathf.Clamp01((float)hw / (float)mhw);
                willFill.fillAmount = mmw == 0 ? 0 : Mathf.Clamp01((float)mw / (float)mmw);
                faithFill.fillAmount = mfw == 0 ? 0 : Mathf.Clamp01((float)fw / (float)mfw);
            }

            // slots
            var equipmentSlots = GameObjectUtils.FindByName(item, "EquipmentSlots");

            charName.text = cc.GetName();

            // Indices 0 to 6 are cast to EInventorySlot, and each slot child is found by the enum
            // member's name. ItemsInSockets is indexed by the same number, so its order has to
            // follow the enum. Slots with no matching child are skipped.
            for (int i = 0; i < 7; ++i)
            {
                var slot = (DBDef.EInventorySlot)i;
                var slotObj = GameObjectUtils.FindByName(equipmentSlots, slot.ToString());
                if (slotObj != null)
                {
                    var drag = slotObj.GetComponent<DragDropItem>();
                    // Each fill points the slot's drag handler at this character, so drops go to
                    // the card being shown.
                    drag.manager = cc;

                    var holder = GameObjectUtils.FindByNameGetComponent<RawImage>(slotObj, "Holder");
                    // An id above zero means the slot holds an item. That entity is looked up in
                    // data by Id, and its graphic fills the holder.
                    if (cc.ItemsInSockets.value[i] > 0)
                    {
                        holder.gameObject.SetActive(true);
                        var ent = charData.Find(o => o.Id == cc.ItemsInSockets.value[i]);
                        holder.texture = AssetManager.GetTexture(TextureAtlasses.Items, ent.GetGraphicName());

                        // In locked mode drag.item is not assigned here, so it keeps whatever it
                        // held before this fill.
                        if (mode != MODE.EquipCharacterListLocked)
                        {
                            // inventory is not lockable, while client informations are
                            drag.item = ent;
                        }
                    }
                    else
                    {
                        // An empty slot clears and hides the holder and detaches any item from the
                        // drag handler, in both locked and unlocked modes.
                        holder.texture = null;
                        holder.gameObject.SetActive(false);

                        drag.item = null;
                    }

                    // visual feedback, shows locked slots
                    // for example when something requires two handed weapon
                    var tagToCheck = TagUtils.inventorySlotToBlockTag[slot]; // tag, which is shown on the UI
                    var att = cc.GetAttribute(Globals.GetInstanceFromDB<DBDef.Tag>(tagToCheck)); // tag value
                    var block = GameObjectUtils.FindByNameGetComponent<Image>(slotObj, "Blocked");
                    block.gameObject.SetActive(att != FInt.ZERO);
                }
            }
            
            var weight1 = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Weight2");
            // update value
            var weight = cc.TotalWeight(charData).ToInt();
            var carry = cc.TotalCarryLimit().ToInt();
            if (weight > carry)
            {
                weight1.color = ColorUtils.GetColor(Globals.GetInstanceFromDB<DBDef.XmlColor>("XML_COLOR-OVER_WEIGHT"));
            }
            else
            {
                weight1.color = ColorUtils.GetColor(Globals.GetInstanceFromDB<DBDef.XmlColor>("XML_COLOR-NORMAL_WEIGHT"));
            }
            weight1.text = weight + "/" + carry;
            
        }

        /// <summary>
        /// Fills the item tooltip; a source that is not a ClientEntityItem hides the whole tooltip.
        /// The owner character passed as data is forwarded to the skill fillers so their rows can
        /// use it.
        /// </summary>
        static void ItemTooltip(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            var cei = source as ClientEntityItem;
            var owner = data as ClientEntityCharacter;
            if (cei != null)
            {
                var itemName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "ItemName");

                var oneH = GameObjectUtils.FindByName(item, "1Handed");
                var twoH = GameObjectUtils.FindByName(item, "2Handed");
                var itemDescription = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "ItemDescription");

                var itemIcon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "ItemIcon");
                var m1Icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Material1Icon");
                var m2Icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Material2Icon");

                var itemWeight = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "ItemWeight");
                var itemValue = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "ItemValue");

                // decoration
                var masterwork = GameObjectUtils.FindByName(item, "MasterworkIcon");
                var trash = GameObjectUtils.FindByName(item, "TrashIcon");

                itemName.text = Localization.Get(cei.GetName());
                // check if item is one or two handed
                var rec = cei.GetRecipe();
                // Unlike the list rows, a recipe that is not an ItemRecipe hides both hand markers
                // here. Otherwise one or two hand slots select the matching marker.
                if(rec is DBDef.ItemRecipe)
                {
                    var itemRec = rec as DBDef.ItemRecipe;

                    int counter = 0;
                    if (itemRec.inventorySlot != null)
                    {
                        foreach (var inventorySlot in itemRec.inventorySlot)
                        {
                            if (inventorySlot == DBDef.EInventorySlot.LeftHand || inventorySlot == DBDef.EInventorySlot.RightHand)
                            {
                                ++counter;
                            }
                        }
                    }

                    oneH.gameObject.SetActive(counter == 1);
                    twoH.gameObject.SetActive(counter == 2);
                }
                else
                {
                    oneH.gameObject.SetActive(false);
                    twoH.gameObject.SetActive(false);
                }

                if (masterwork != null)
                {
                    masterwork.SetActive(cei.GetAttribute(DBDef.TAG.MASTERPIECE_QUALITY) > 0);
                }

                if (trash != null)
                {
                    trash.SetActive(cei.GetAttribute(DBDef.TAG.TRASH_QUALITY) > 0);
                }
                

                itemDescription.text = Localization.Get(cei.GetDescriptionInfo().description);

                itemIcon.texture = AssetManager.GetTexture(TextureAtlasses.Items, cei.GetGraphicName());

                // icons for materials needed to craft cei
                if (cei.GetRecipeIfItemRecipe() == null)
                {
                    m1Icon.gameObject.transform.parent.gameObject.SetActive(false);
                    m2Icon.gameObject.transform.parent.gameObject.SetActive(false);
                }
                else
                {
                    // load material one
                    var m1 = DBDef.DescriptionInfoUtils.GetDescriptionInfo(cei.Material1DescriptionInfoID);
                    var m2 = DBDef.DescriptionInfoUtils.GetDescriptionInfo(cei.Material2DescriptionInfoID);

                    string material1 = m1.iconName;
                    string material2 = m2.iconName;

                    m1Icon.gameObject.transform.parent.gameObject.SetActive(true);
                    m2Icon.gameObject.transform.parent.gameObject.SetActive(true);
                    m1Icon.gameObject.SetActive(true);
                    m2Icon.gameObject.SetActive(true);

                    m1Icon.texture = AssetManager.GetTexture(TextureAtlasses.Items, material1);
                    m2Icon.texture = AssetManager.GetTexture(TextureAtlasses.Items, material2);
                }

                // weight and value
                itemWeight.text = cei.Weight.ToString();
                // The value is computed with a null script, the same call the trade row makes with
                // its script.
                itemValue.text = cei.GetValue(null).ToString();

                var skill = GameObjectUtils.FindByName(item, "Skill");
                var subskills = GameObjectUtils.FindByName(item, "Subskills");

                // show the skills only if cei posses anny
                if (!NetType.IsNullOrEmpty(cei.EffectsSkills))
                {
                    var skillObj = cei.EffectsSkills.value[0] as NetSkillData;

                    skill.SetActive(true);
                    subskills.SetActive(true);

                    ItemSkillTooltip(skill, skillObj, DynamicItem.MODE.MAX, data);
                    ItemSubskillTooltipRoot(subskills, skillObj, DynamicItem.MODE.MAX, data);
                }
                else
                {
                    skill.SetActive(false);
                    subskills.SetActive(false);
                }
            }
            else
            {
                item.SetActive(false);
            }
        }

        /// <summary>
        /// Fills a skill header from NetSkillData: it looks up the database skill by dbRef, then
        /// sets the icon, localized name and optional description. A charge label is shown under
        /// its parent only when the counter is positive. The stars fill with level out of five, so
        /// level 3 gives 0.6 and level 7 clamps to 1.
        /// </summary>
        static void ItemSkillTooltip(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            var skillData = source as NetSkillData;
            var skill = Globals.GetInstanceFromDB<DBDef.Skill>(skillData.dbRef);
            var skillLevel = skillData.level;

            var icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SkillIcon");
            var sName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SkillName");
            var sDescription = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SkillDescription");

            var stars = GameObjectUtils.FindByNameGetComponent<Image>(item, "SkillLevelStars");

            var chargeLbl = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Charge");

            icon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, skill.descriptionInfo.iconName);
            sName.text = Localization.Get(skill.descriptionInfo.name);

            if (sDescription != null)
            {
                sDescription.text = Localization.Get(skill.descriptionInfo.description);
            }

            if (chargeLbl != null)
            {
                if (skillData.counter > FInt.ZERO)
                {
                    chargeLbl.transform.parent.gameObject.SetActive(true);
                    chargeLbl.text = skillData.counter.ToString();
                }
                else
                {
                    chargeLbl.transform.parent.gameObject.SetActive(false);
                }
            }

            stars.fillAmount = Mathf.Clamp01(skillLevel.ToFloat() / 5f);
        }

        /// <summary>
        /// Splits the skill's subskills by trigger group, with Passive in one list and every other
        /// group in the other. Empty groups are hidden, and each non-empty list goes to its grid
        /// with the matching per-subskill mode. Both grids receive the same SkillInstance, built at
        /// the data's level, paired with the owner.
        /// </summary>
        static void ItemSubskillTooltipRoot(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            var owner = data as ClientEntityCharacter; // it also might be null

            // 1) activates
            var e1 = GameObjectUtils.FindByNameGetComponent<GridItemManager>(item, "SubskillsActive");
            // 2) passive
            var e2 = GameObjectUtils.FindByNameGetComponent<GridItemManager>(item, "SubskillsPassive");

            var skillData = source as NetSkillData;
            var skill = Globals.GetInstanceFromDB<DBDef.Skill>(skillData.dbRef);
            var skillLevel = skillData.level;

            // dummy skill evaluation
            var p = SkillInstance.Instantiate(skill, skillLevel);
            p.delayMultiplier = skillData.delayScaler; // we need to copy delay scaller to render proper delay infos

            var activeSkills = new List<DBDef.Subskill>();
            var passiveSkills = new List<DBDef.Subskill>();

            foreach (var ss in skill.skillSubskills)
            {
                if (ss.trigger.triggerGroup == DBDef.ETriggerGroupType.Passive)
                {
                    passiveSkills.Add(ss);
                }
                else
                {
                    activeSkills.Add(ss);
                }
            }

            // Visibility is set before the grids are updated, so a group left empty by this skill
            // hides a grid that a previous fill had populated.
            e1.gameObject.SetActive(activeSkills.Count > 0);
            e2.gameObject.SetActive(passiveSkills.Count > 0);

            if (activeSkills.Count > 0)
            {
                e1.SetMode(DynamicItem.MODE.ItemSubskillTooltip);
                e1.UpdateGrid(activeSkills, new Multitype<SkillInstance, ClientEntityCharacter>(p, owner));
            }
            if (passiveSkills.Count > 0)
            {
                e2.SetMode(DynamicItem.MODE.ItemSubskillPassiveTooltip);
                e2.UpdateGrid(passiveSkills, new Multitype<SkillInstance, ClientEntityCharacter>(p, owner));
            }
        }

        /// <summary>
        /// Fills a skill header and a single combined Subskills grid from NetSkillData. It builds a
        /// SkillInstance at the stored level and passes it with the character from data, so every
        /// subskill uses the active-row mode.
        /// </summary>
        static void ItemSkillTooltip2(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            
            var e = GameObjectUtils.FindByNameGetComponent<GridItemManager>(item, "Subskills");

            var skillData = source as NetSkillData;
            var skill = Globals.GetInstanceFromDB<DBDef.Skill>(skillData.dbRef);
            var skillLevel = skillData.level;
            var p = SkillInstance.Instantiate(skill, skillLevel);

            var entity = data as ClientEntityCharacter;

            var icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SkillIcon");
            var sName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SkillName");
            var sDescription = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SkillDescription");

            var stars = GameObjectUtils.FindByNameGetComponent<Image>(item, "SkillLevelStars");

            icon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, skill.descriptionInfo.iconName);
            sName.text = Localization.Get(skill.descriptionInfo.name);
            sDescription.text = Localization.Get(skill.descriptionInfo.description);

            stars.fillAmount = Mathf.Clamp01(skillLevel.ToFloat() / 5f);

            // skill has charger and skill have some charges available
            if (skill.chargesCounter != null && p.charges > 0)
            {
                var chargeLbl = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Charge");
                chargeLbl.text = skillData.counter.ToString();
            }
            else
            {
                var chargeIcon = GameObjectUtils.FindByName(item, "ChargeIcon");
                chargeIcon.SetActive(false);
            }

            e.SetMode(DynamicItem.MODE.ItemSubskillTooltip);
            e.UpdateGrid(skill.skillSubskills, new Multitype<SkillInstance, ClientEntityCharacter>(p, entity)); // pass p to use already evaluated skill level
        }

        /// <summary>
        /// Fills a passive subskill row. data must be the instance and owner pair made by the root
        /// filler. The row gets the icon, the localized name, the attack text evaluated with
        /// instance, subskill and owner, a rollover tooltip on the icon, and the damage-type icon
        /// with its own tooltip.
        /// </summary>
        static void ItemSubskillPassiveTooltip(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            // extract data
            var subskill = source as DBDef.Subskill;
            var args = data as Multitype<SkillInstance, ClientEntityCharacter>;
            var p = args.t0;
            var entity = args.t1;

            var mainImage = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SubskillIcon");
            var sName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SubskillName");

            var effectDescriptionLabel = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "AttackPower");

            var evalArgs = new Multitype<SkillInstance, DBDef.Subskill, ClientEntityCharacter>(p, subskill, entity);

            mainImage.texture = AssetManager.GetTexture(TextureAtlasses.Skills, subskill.descriptionInfo.iconName);
            sName.text = Localization.Get(subskill.descriptionInfo.name);
            effectDescriptionLabel.text = Localization.Get(subskill.shortInfo.attackInfo, true, evalArgs);

            // The rollover tooltip gets the raw descriptionInfo values that the labels pass
            // through Localization.Get.
            var rdt = GameObjectUtils.GetOrAddComponent<RolloverSimpleTooltip>(mainImage.gameObject);
            rdt.description = subskill.descriptionInfo.description;
            rdt.imageName = subskill.descriptionInfo.iconName;
            rdt.title = subskill.descriptionInfo.name;

            var dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon");
            dt.texture = TagUtils.GetDamageTexture(subskill);
            TagUtils.ApplyDamageTagTooltip(subskill, dt.gameObject);
        }

        /// <summary>
        /// Fills an active subskill row from the instance and owner pair in data. It shows the
        /// icon, name, challenge, damage, targeting and trigger icons, and the delay for attack or
        /// cast triggers. The attack text is evaluated with instance, subskill and owner, and up to
        /// two attribute icons come from the first level entry.
        /// </summary>
        static void ItemSubskillTooltip(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            // extract data
            var subskill = source as DBDef.Subskill;
            var args = data as Multitype<SkillInstance, ClientEntityCharacter>;
            var instance = args.t0;
            var e = args.t1;
            // With no instance the delay multiplier is 1, so the base delay is shown unscaled.
            var delayScaller = instance != null ? instance.GetDelayMultiplier() : 1f;

            var mainImage = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SubskillIcon");
            var att1Image = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Attribute1Icon");
            var att2Image = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "Attribute2Icon");

            var sName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SubskillName");

            var effectDescriptionLabel = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "AttackPower");
            var delayDescriptionLabel = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Delay");

            mainImage.texture = AssetManager.GetTexture(TextureAtlasses.Skills, subskill.descriptionInfo.iconName);
            sName.text = Localization.Get(subskill.descriptionInfo.name);

            // The challenge sprite is always assigned. The icon is then hidden when the subskill
            // lists no challenge types, so a null or empty array looks the same.
            var chg = GameObjectUtils.FindByNameGetComponent<Image>(item, "ChallengeType");
            chg.sprite = ImageLibrary.GetChallengeImage(subskill);
            if(subskill.challengeTypes == null || subskill.challengeTypes.Length == 0)
            {
                chg.gameObject.SetActive(false);
            }
            else
            {
                chg.gameObject.SetActive(true);
            }

            var dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon");
            dt.texture = TagUtils.GetDamageTexture(subskill);
            TagUtils.ApplyDamageTagTooltip(subskill, dt.gameObject);

            dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TargetIcon");
            dt.texture = TagUtils.GetTargetingTexture(subskill);
            TagUtils.ApplyTargetingTagTooltip(subskill, dt.gameObject);

            dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TriggerTypeIcon");
            dt.texture = TagUtils.GetTriggerTexture(subskill);
            TagUtils.ApplyTriggerTagTooltip(subskill, dt.gameObject);
            
            // (Tooltipped) Delay and tooltip for writing
            var rdt = GameObjectUtils.GetOrAddComponent<RolloverSimpleTooltip>(mainImage.gameObject);
            rdt.description = subskill.descriptionInfo.description;
            rdt.imageName = subskill.descriptionInfo.iconName;
            rdt.title = subskill.descriptionInfo.name;

            
            // Delay is shown only for attack, alternate attack and cast triggers, and every other
            // trigger hides both the delay label and its icon. The base value is delay times the
            // multiplier. When an owner is known, the owner's DELAY attribute is added and shown
            // in brackets, so delay 4, multiplier 0.5 and owner delay 1 show 2 with 3 in brackets.
            var t = subskill.trigger.triggerGroup;
            if (t == DBDef.ETriggerGroupType.DoAlternateAttack || t == DBDef.ETriggerGroupType.DoAttack || t == DBDef.ETriggerGroupType.DoCast)
            {
                var delay = new FInt(subskill.delay * delayScaller).ToString();
                if (e != null)
                {
                    var delayE = (subskill.delay * delayScaller) + e.GetAttribute(Globals.GetInstanceFromDB<DBDef.Tag>(DBDef.TAG.DELAY));
                    delay += " (" + delayE.ToString() + ")";
                }
                delayDescriptionLabel.text = delay;
                delayDescriptionLabel.gameObject.SetActive(true);

                var delayImg = GameObjectUtils.FindByNameGetComponent<Image>(item, "DelayIcon");
                delayImg.gameObject.SetActive(true);
            }
            else
            {
                var delayImg = GameObjectUtils.FindByNameGetComponent<Image>(item, "DelayIcon");
                delayImg.gameObject.SetActive(false);

                delayDescriptionLabel.gameObject.SetActive(false);
            }

            // subskill label update
            var evalArgs = new Multitype<SkillInstance, DBDef.Subskill, ClientEntityCharacter>(instance, subskill, e);
            // The attack text is not set directly. It is handed to
            // TweanTextManager.SmartLocalization with the same instance, subskill and owner
            // triple.
            TweanTextManager.SmartLocalization(effectDescriptionLabel, subskill.shortInfo.attackInfo, evalArgs);

            // small attributes icons
            bool any = false;
            // Only the first level entry is read, and each attribute icon is set only when both
            // the attribute and its tag are present.
            if (subskill.subskillAttributesOnLevels != null && subskill.subskillAttributesOnLevels.Length > 0)
            {
                if (subskill.subskillAttributesOnLevels[0].mainAtt != null && subskill.subskillAttributesOnLevels[0].mainAtt.tag != null)
                {
                    var att = subskill.subskillAttributesOnLevels[0].mainAtt.tag;
                    att1Image.texture = AssetManager.GetTexture(TextureAtlasses.Tags, SkillInstance.Icon(att, subskill));
                    any = true; // We found out that one icon will be shown
                }

                if (subskill.subskillAttributesOnLevels[0].secondaryAtt != null && subskill.subskillAttributesOnLevels[0].secondaryAtt.tag != null)
                {
                    var att = subskill.subskillAttributesOnLevels[0].secondaryAtt.tag;
                    att2Image.texture = AssetManager.GetTexture(TextureAtlasses.Tags, SkillInstance.Icon(att, subskill));
                    any = true; // We found out that one icon will be shown
                }
            }

            // Both icon slots are shown or hidden together, depending on whether at least one
            // attribute was found.
            if (!any)
            {
                att1Image.transform.parent.gameObject.SetActive(false);
                att2Image.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                att1Image.transform.parent.gameObject.SetActive(true);
                att2Image.transform.parent.gameObject.SetActive(true);
            }
        }



        /// <summary>
        /// Fills a battle tooltip for a NetSkill using the subskill it resolves to and the
        /// NetBattlefield in data. It sets the name, description and icon, then the challenge,
        /// damage, targeting and trigger icons, the attack text evaluated with the owning card,
        /// skill and battlefield, and the turn on which the skill acts. A source that is not a
        /// NetSkill hides the item.
        /// </summary>
        static void NetSkillTooltip(GameObject item, System.Object source, MODE mode, System.Object data)
        {
            var netSkill = source as NetSkill;
            var battlefield = data as NetBattlefield;
            if (netSkill != null)
            {
                var sName = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SubskillName");
                var sDescription = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "SubskillDescription");

                var icon = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "SkillIcon");

                var skill = netSkill.GetSubSkill();
                sName.text = Localization.Get(skill.descriptionInfo.name);
                sDescription.text = Localization.Get(skill.descriptionInfo.description);
                icon.texture = AssetManager.GetTexture(TextureAtlasses.Skills, skill.descriptionInfo.iconName);

                var chg = GameObjectUtils.FindByNameGetComponent<Image>(item, "ChallengeType");
                chg.sprite = ImageLibrary.GetChallengeImage(skill);
                if (skill.challengeTypes == null || skill.challengeTypes.Length == 0)
                {
                    chg.gameObject.SetActive(false);
                }
                else
                {
                    chg.gameObject.SetActive(true);
                }

                var effectDescriptionLabel = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "AttackPower");
                var delayDescriptionLabel = GameObjectUtils.FindByNameGetComponent<TextMeshProUGUI>(item, "Delay");

                var dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "DamageTypeIcon");
                dt.texture = TagUtils.GetDamageTexture(skill);
                TagUtils.ApplyDamageTagTooltip(skill, dt.gameObject);

                dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TargetIcon");
                dt.texture = TagUtils.GetTargetingTexture(skill);
                TagUtils.ApplyTargetingTagTooltip(skill, dt.gameObject);

                dt = GameObjectUtils.FindByNameGetComponent<RawImage>(item, "TriggerTypeIcon");
                dt.texture = TagUtils.GetTriggerTexture(skill);
                TagUtils.ApplyTriggerTagTooltip(skill, dt.gameObject);

                effectDescriptionLabel.text = Localization.Get(skill.shortInfo.attackInfo, true, new Multitype<NetCard, NetSkill, NetBattlefield>(netSkill.GetOwner(battlefield), netSkill, battlefield));
                // The delay label shows an absolute turn, the skill delay plus the battlefield's
                // current turn; for example, delay 2 on turn 5 shows 7.
                delayDescriptionLabel.text = (netSkill.GetSkillDelay(battlefield) + battlefield.CurentTurn).ToString();

                // Debug chain
                var i = item.transform.GetSiblingIndex();
                var c = item.transform.parent.childCount;
                var chainObj = GameObjectUtils.FindByName(item, "Chain");
                chainObj.SetActive(i < c - 1);
            }
            else
            {
                item.SetActive(false);
            }
        }
    }
}
