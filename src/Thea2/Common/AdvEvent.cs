/*
 * Defines one XML-serialized adventure event as an array of nodes linked through outputs that
 * carry target node IDs. Node IDs come from the serialized nodeIdMax counter, so they keep rising
 * across saves and loads. Editing goes through AddNode and RemoveNode, which refresh the nodes'
 * temporary data. Test attaches the owning module, prepares the nodes and sums their error counts;
 * ToString and the warnings rely on that module reference.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Thea2.Common;

namespace Thea2.Common
{
    public class AdvEvent
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public int uniqueID;
        /// <summary>
        /// DefaultValue tells XmlSerializer to omit the attribute when it equals the default, and
        /// the initializer makes a new event match that default.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public bool allowToUse = true;
        [XmlAttribute]
        [DefaultValue(false)]
        public bool allowOnce;
        [XmlAttribute]
        [DefaultValue(false)]
        public bool seaEvent;
        [XmlAttribute]
        public bool typeGeneric;
        [XmlAttribute]
        public bool typePerGroupGeneric;
        [XmlAttribute]
        public bool typeInterrupt;
        [XmlAttribute]
        public bool typeExpedition;
        [XmlAttribute]
        public bool typeVillage;
        [XmlAttribute]
        public int difficulty;
        /// <summary>
        /// Highest node ID handed out so far; GetNewNodeID increments it first, so starting from 0
        /// the first node gets ID 1.
        /// </summary>
        [XmlAttribute]
        public int nodeIdMax;
        [XmlAttribute]
        [DefaultValue(null)]
        public string eventTag;
        [XmlAttribute]
        public bool joinIsForced;
        [XmlAttribute]
        public JoinType joinType;

        [XmlAttribute]
        public JoinRange joinRange;

        [XmlElement]
        public AdvNode[] nodes;

        /// <summary>
        /// Set by Test rather than serialized.
        /// </summary>
        [XmlIgnore]
        public AdvModule module;

        public enum JoinType
        {
            OnlyOwn,
            AllAlly
        }

        public enum JoinRange
        {
            SinglePosition,   // allow join only on top of the expedition pad
            MovementArea,
            SameIsland,
            WholeWorld
        }

        /// <summary>
        /// Gives a fresh event its starting node at editor coordinates (10, -10).
        /// </summary>
        public void InitializeNew()
        {
            AddNode(new NodeStarting(), new Vector2(10f, -10f));
        }

        /// <summary>
        /// Makes a deep copy through an XML round trip, so only serialized fields survive and
        /// module stays unset. uniqueID is zeroed, which Test reports as invalid until a new ID is
        /// assigned.
        /// </summary>
        public AdvEvent Clone()
        {
            XmlSerializer xml = new XmlSerializer (typeof(AdvEvent));
            using (MemoryStream ms = new MemoryStream ()) {
                xml.Serialize (ms, this);
                ms.Position = 0;

                AdvEvent cloned = xml.Deserialize (ms) as AdvEvent;
                cloned.uniqueID = 0;

                return cloned;
            }
        }
        public void AddNode(AdvNode an, Vector3 position)
        {
            // The casts truncate toward zero, e.g. 10.7 becomes 10 and -10.7 becomes -10.
            an.PositionX = (int)position.x;
            an.PositionY = (int)position.y;
            an.ID = GetNewNodeID();

            if (an.outputs != null) {
                // set owner for outputs
                foreach (AdvOutput o in an.outputs) {
                    o.ownerID = an.ID;
                }
            }

            // The first node creates the array without preparing temporary data; each later node
            // grows the array by one and refreshes all nodes.
            if (nodes == null) {
                nodes = new AdvNode[] { an };
            } else {
                Array.Resize(ref nodes, nodes.Length + 1);
                nodes[nodes.Length - 1] = an;

                PrepareTemporaryData();
            }

        }

        public void RemoveNode(EditorNode en)
        {
            if (nodes == null)
                return;

            List<AdvNode> tempL = new List<AdvNode>(nodes);

            // Outputs that targeted the removed node are set to -1 before the membership check, so
            // this happens even if en is not in nodes.
            foreach (AdvNode node in nodes) {
                // check in node has output which points to the targetted node, if yes then remove it
                if (node.outputs != null) {
                    List<AdvOutput> output = node.outputs.FindAll(o => o.targetID == en.ID);

                    output.ForEach(
                        o => {
                            o.targetID = -1;
                        }
                    );
                }
            }

            if (tempL.Contains(en))
            {
                UnityEngine.Object.Destroy(en.GetDisplayObject());

                tempL.Remove(en);
                nodes = tempL.ToArray();
            }

            PrepareTemporaryData ();
        }

        public int GetNewNodeID()
        {
            nodeIdMax++;
            return nodeIdMax;
        }

        public string GetEventImageName()
        {
            if (nodes != null && nodes.Length > 0) {
                if (nodes [0] is NodeStarting) {
                    return nodes [0].image;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks upstream through inputs depth first, taking the last added node each time; the
        /// visited set stops cycles and repeat visits. The start node contributes its names with
        /// false and every upstream node with true, all merged into one set.
        /// </summary>
        public HashSet<string> GetAvaliableListNames(AdvNode node)
        {
            HashSet<string> lists = node.GetLocalAvaliableListNames(false);

            // run through the whole event in order to check what variables we have
            // set need to check unqueness 
            HashSet<AdvNode> visited = new HashSet<AdvNode> ();
            List<AdvNode> toVisit = new List<AdvNode> ();
            visited.Add (node);

            if (node.GetInputs () != null) {
                toVisit.AddRange (node.GetInputs ());
            }
            while (toVisit.Count > 0) {
                AdvNode iterNode = toVisit [toVisit.Count - 1];
                toVisit.Remove (iterNode);

                if (visited.Contains (iterNode))
                    continue;

                visited.Add (iterNode);

                HashSet <string> inpLists = iterNode.GetLocalAvaliableListNames (true);
                foreach (string s in inpLists) {
                    lists.Add (s);
                }

                if (iterNode.GetInputs () != null) {
                    // this is just an optimalization. If node which is already visited have different path
                    // to get to the target node, then we do not have to visit this path again
                    // the other path will eventually visit inputs of this node which we just skipped
                    toVisit.AddRange (iterNode.GetInputs ());
                }

            }

            return lists;
        }

		/// <summary>
		/// Every node is cleared before any is prepared, so no node is prepared while another still
		/// holds data from an earlier pass.
		/// </summary>
		public void PrepareTemporaryData()
		{
			// clear previously stored memory
			foreach (AdvNode node in nodes) {
				node.ClearTemporaryData ();
			}

            // prepare data for testing and other procedures
            foreach (AdvNode node in nodes) {
                node.PrepareTemporaryData(this);
            }
		}

        /// <summary>
        /// Returns the number of problems found. A non-positive uniqueID adds one, and fewer than
        /// two nodes adds one and ends the test early; otherwise each node's own count is added.
        /// Unlike PrepareTemporaryData, it does not clear the nodes first.
        /// </summary>
        public int Test(AdvModule m)
        {
            module = m;

            int r = 0;

            if (uniqueID <= 0) {
                Debug.LogWarning("[EDITOR] Event (" + uniqueID + ")" + this.name + " in module " + module.name + " have invalid ID!");
                r++;
            }
            
            if (nodes == null || nodes.Length < 2) {
                Debug.LogWarning("[EDITOR] Event (" + uniqueID + ")" + this.name + " in module " + module.name + " lacks Nodes!");
                r++;

                return r;
            }

			// prepare data for testing and other procedures
			foreach (AdvNode node in nodes) {
                node.PrepareTemporaryData(this);
            }

            foreach (AdvNode node in nodes) {
                r += node.Test(this);
            }

            return r;
        }

        public override string ToString()
        {
            // Needs module to be set, as Test does.
            return "[" + module.name + ":" + uniqueID + "]";
        }

        // this function will return true if event can be played based on the formation
        public bool IsValidByDifficulty(int minDiff, int maxDiff)
        {
            // Difficulty 0 fits any range; otherwise the range is inclusive, e.g. difficulty 3
            // passes 2..4 and 3..3 but fails 4..6.
            if (difficulty == 0)
                return true;

            return (minDiff <= difficulty && maxDiff >= difficulty);
        }
    }
}
