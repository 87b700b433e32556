using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using UnityEngine;

namespace Thea2.Common
{
    /// <summary>
    /// One edge of an adventure event graph: an answer or exit of the node ownerID that leads to
    /// the node targetID of the same event. It is stored in AdvNode.outputs and written to the
    /// module XML as attributes; fields that carry DefaultValue are left out when they hold it.
    /// Outputs are compared and used as dictionary keys by reference.
    /// </summary>
    public class AdvOutput
    {
        /// <summary>
        /// Dialogue groups: among the valid outputs of a node only the first one of each group
        /// (other than None) is offered.
        /// </summary>
        public enum GroupHint
        {
            None, G1, G2, G3, G4, G5, G6, G7, G8
        }

        /// <summary>
        /// Editor hint on how hard the path behind this output is. The editor dropdown lists the
        /// names in declaration order and selects by integer value.
        /// </summary>
        public enum DifficultyHint
        {
            None, Easy, Normal, Hard
        }

        /// <summary>
        /// Answer text (a localization key) or the fixed exit name that a node looks up, such as
        /// "Win", "Lose", "Surrender", "Confirm" or "Cancel".
        /// </summary>
        [XmlAttribute]
        [DefaultValue(null)]
        public string name;

        /// <summary>
        /// ID of the node this output leads to; -1 while the output is not connected.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(-1)]
        public int targetID = -1;

        /// <summary>
        /// ID of the node that holds this output (AdvNode.AddOutput and AdvEvent.AddNode set it).
        /// </summary>
        [XmlAttribute]
        public int ownerID;

        /// <summary>
        /// Last measured position of the output socket in the editor, so a link can still be
        /// drawn while the owner node is off screen.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int FromX;

        [XmlAttribute]
        [DefaultValue(0)]
        public int FromY;

        [XmlAttribute]
        [DefaultValue(GroupHint.None)]
        public GroupHint group = GroupHint.None;

        [XmlAttribute]
        [DefaultValue(DifficultyHint.None)]
        public DifficultyHint difficulty = DifficultyHint.None;

        public AdvOutput()
        {
        }

        /// <summary>
        /// The node of the event this output leads to, or null when it is not connected or the
        /// node is not in that event.
        /// </summary>
        public AdvNode GetTarget(AdvEvent e)
        {
            return FindNode(e, targetID);
        }

        /// <summary>
        /// The node of the event that holds this output, or null when it is not in that event.
        /// </summary>
        public AdvNode GetOwner(AdvEvent e)
        {
            return FindNode(e, ownerID);
        }

        /// <summary>
        /// The challenge a player meets by taking this output from node: the target itself when
        /// it is a challenge, otherwise the challenge reached through nodes that run on their own
        /// (damage, drop, spawn) and have a single way on. Returns null when the path reaches a
        /// node that waits for the player, a fork, an end or a loop first.
        /// </summary>
        public AdvNode GetNextChallenge(AdvEvent e, AdvNode node)
        {
            HashSet<AdvNode> visited = new HashSet<AdvNode>();
            if (node != null)
            {
                visited.Add(node);
            }

            AdvNode current = GetTarget(e);
            while (current != null && visited.Add(current))
            {
                if (current is NodeChallenge)
                {
                    return current;
                }
                bool passesOn = current is NodeDealDamage || current is NodeProduceDrop || current is NodeSpawnOnMap;
                if (!passesOn || current.outputs == null || current.outputs.Count != 1)
                {
                    return null;
                }
                current = current.outputs[0].GetTarget(e);
            }
            return null;
        }

        /// <summary>
        /// Editor check run from AdvNode.Test for the node that holds this output. A wrong owner ID
        /// is corrected in place and only logged; a missing target is logged and counted. Returns
        /// the number of errors found.
        /// </summary>
        public int Test(AdvNode owner)
        {
            int countErrors = 0;
            if (owner == null)
            {
                return countErrors;
            }

            AdvEvent e = owner.GetParentEvent();
            string where = "[EDITOR] Node " + owner.ID;
            if (e != null)
            {
                where += " in event (" + e.uniqueID + ")" + e.name + (e.module != null ? " in module " + e.module.name : "");
            }

            if (ownerID != owner.ID)
            {
                Debug.LogWarning("[!!AUTO FIXING!! " + where.Substring(1) + " has output " + name + " with owner ID " + ownerID + " instead of " + owner.ID);
                ownerID = owner.ID;
            }

            if (targetID < 0)
            {
                Debug.LogWarning(where + " has output " + name + " which is not connected to any node!");
                countErrors++;
            }
            else if (e != null && GetTarget(e) == null)
            {
                Debug.LogWarning(where + " has output " + name + " leading to node " + targetID + " which is missing in this event!");
                countErrors++;
            }

            return countErrors;
        }

        static AdvNode FindNode(AdvEvent e, int id)
        {
            if (e == null || e.nodes == null || id < 0)
            {
                return null;
            }
            return Array.Find(e.nodes, o => o != null && o.ID == id);
        }
    }
}
