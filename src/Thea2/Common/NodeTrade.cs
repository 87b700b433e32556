/*
 * Event-editor node for a trade step. It stores a trader profile name, a player inventory binding
 * and a starting balance as XML attributes, and it offers two exits, Confirm and Cancel.
 * UpdateEditorObject binds these values to editor widgets found by name under the node's
 * GameObject and writes changes straight into the fields. The DefaultValue attributes let
 * XmlSerializer leave a field out while it holds its default.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;
using Thea2.Client;
using Thea2.EventEditor;
using PrinoVio;

namespace Thea2.Common
{
    [System.Serializable]
    public class NodeTrade : EditorNode
    {
        public NodeTrade()
        {
            
        }

        [XmlAttribute]
        [System.ComponentModel.DefaultValue(null)]
        public string traderProfile = null;
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(null)]
        public string playerInventory = null;
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(0)]
        public int startingBalance = 0;
     
        const string NONE = "---";
        /// <summary>
        /// Widgets are rebound on every call, so old callbacks are cleared before the stored values
        /// are shown.
        /// </summary>
        public override void UpdateEditorObject(GameObject source, EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);
            DropDownFilters traderCharacter = GameObjectUtils.FindByNameGetComponent<DropDownFilters>(source, "DropdownTraderProfile");
            List<string> options = new List<string>();
            // Cleared first so that SetOptions and SelectOption cannot write back into
            // traderProfile. The new handler is attached only after the stored selection is shown.
            traderCharacter.onChange = null;
            options.Add(NONE);
            options.AddRange(Globals.GetNamesOfTypeFromDB<DBDef.TraderProfile>());
            traderCharacter.SetOptions(options, true);
            traderCharacter.SelectOption(traderProfile, true);
            traderCharacter.onChange = (object obj) =>
            {
                string selected = obj as string;
                // The "---" entry stands for no profile and is stored as null.
                if (selected == NONE) traderProfile = null;
                else traderProfile = selected;
            };

            GameObject typeFilter = GameObjectUtils.FindByName(source, "DropdownTypeFilter");
            // The field is bound by its name as a string, so renaming playerInventory means
            // changing this literal as well.
            Client.DynamicItem.Fill(typeFilter, this, DynamicItem.MODE.LogicListSelect, new Multitype<AdvNode, string>(this, "playerInventory"));

            TMP_InputField inputStartingBalance = GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputStartingBalance");
            // Removing old listeners first keeps the text assignment below from firing an earlier
            // handler, and stops handlers from piling up over repeated calls.
            inputStartingBalance.onValueChanged.RemoveAllListeners();
            inputStartingBalance.text = startingBalance.ToString();
            inputStartingBalance.onValueChanged.AddListener((string s) =>
            {
                try
                {
                    // Input that is not a whole number in int range sets 0. For example, typing
                    // "-5" passes through "-", which gives 0, before ending at -5.
                    startingBalance = Convert.ToInt32(s);
                }
                catch
                {
                    startingBalance = 0;
                }
            });
        }

        public override string ToString()
        {
            return ( ID + ": "
                        + "UI_ADVENTURE_TRADE_NODE");
        }

        public override bool RequiresOutputText()
        {
            return true;
        }

        /// <summary>
        /// Only the two names set in InitializeOutputs are accepted as output texts.
        /// </summary>
        public override bool ValidateOutputText(string s)
        {
            if (!string.IsNullOrEmpty(s) && (s == "Confirm" || s == "Cancel"))
                return true;
            else return false;
        }

        public override void InitializeOutputs()
        {
            // Index 0 is Confirm and index 1 is Cancel.
            outputs = new List<AdvOutput>
            {
                new AdvOutput(),
                new AdvOutput()
            };
            outputs[0].name = "Confirm";
            outputs[1].name = "Cancel";
        }
    }
}
