/*
 * Adds or removes a crafting task on a group, matching tasks by ID. Destruction finds the task and
 * resends group details only when Destroy returns true. Otherwise a deep clone of the task is
 * added if no task with that ID exists yet, and no refresh is sent.
 */
using System.Collections.Generic;
using ProtoBuf;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSManageTask : NOrder
    {
        [ProtoMember(1)]
        public CraftingTask task;
        [ProtoMember(2)]
        public int groupID;
        [ProtoMember(3)]
        public bool taskDestruction;


        public NOCSManageTask()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            Group g = EntityManager.Get<Group>(groupID, true);
            if (g == null)
            {
                Debug.LogError("[ERROR]Lack of the group task is assigned to");
                return;
            }

            bool updateGroup = false;
            if (taskDestruction)
            {
                if (g.tasks != null)
                {
                    GroupTask gt = g.tasks.Find(o => o.ID == task.ID);
                    if (gt != null)
                    {
                        // A missing task list or an unknown task ID leaves updateGroup false.
                        updateGroup = gt.Destroy() || updateGroup;
                    }
                }
            }
            else
            {
                if (g.tasks == null)
                {
                    g.tasks = new List<GroupTask>();
                }
                GroupTask gt = g.tasks.Find(o => o.ID == task.ID);
                if (gt == null)
                {
                    // Cloned so the stored task shares no objects with the message; CollectInfo
                    // binds it to the group before it is stored.
                    GroupTask added = ProtoBuf.Serializer.DeepClone(task);
                    added.CollectInfo(g);
                    g.tasks.Add(added);
                }
            }

            if (updateGroup)
            {
                NOCSRequestGroupDetails.ServerSelfRequestOneGroup(groupID, true);
            }
        }
    }
}
