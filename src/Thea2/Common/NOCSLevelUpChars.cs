/*
 * Applies a sender's level-up choices on the server, where each entry names a character, a level
 * boost, an optional attribute tag and an optional skill. Entries that pass the checks raise the
 * attribute, teach the skill, spend experience and raise the level. Each affected group's details
 * are then re-sent once, and the Veteran achievement is checked.
 */
using System.Collections.Generic;
using ProtoBuf;
using Thea2.Server;
using UnityEngine;
using PrinoVio;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSLevelUpChars : NOrder
    {
        [ProtoMember(1)]
        public List<PrinoVio.Multitype<int, int, string, string>> levelupData; // <charID,deltaLevel,attribId,skillId>

        public NOCSLevelUpChars()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            if (levelupData != null)
            {
                // Collects group IDs so each group is refreshed once, even when several of its
                // characters level up.
                HashSet<int> affected = new HashSet<int>();

                // Level-up characters
                foreach (Multitype<int, int, string, string> c in levelupData)
                {
                    Server.Character ch = EntityManager.Get<Server.Character>(c.t0, true);
                    // Only the sender's own characters with the experience of their level go up,
                    // by the boost the level-up screen offers (2 or 1).
                    if (ch == null || ch.GetGroup() == null || ch.GetGroup().ownerID != source.sender ||
                        ch.Xp < GameplayUtils.XPRequiredForNextLevel(ch.level) || c.t1 < 1 || c.t1 > 2)
                        continue;

                    if (!string.IsNullOrEmpty(c.t2))
                    {
                        DBDef.Tag gameTag = Globals.GetInstanceFromDB<DBDef.Tag>(c.t2);
                        // Adds the boost amount (1 or 2) to the attribute's base value.
                        ch.attributes.AddToBase(gameTag, new FInt(c.t1), true, false);
                    }

                    if (!string.IsNullOrEmpty(c.t3))
                    {
                        ch.LearnSkill(Server.Character.SkillCategory.Personal, (DBDef.Skill)c.t3, FInt.ONE, true, 1);
                    }
                    // This uses the old level's requirement, so it must run before the increment.
                    // For example, 150 XP with 100 required leaves 50.
                    ch.Xp -= GameplayUtils.XPRequiredForNextLevel(ch.level);
                    ch.level++;

                    affected.Add(ch.GetGroup().ID);
                }
                foreach (int gID in affected)
                {
                    NOCSRequestGroupDetails order = new NOCSRequestGroupDetails();
                    order.group = gID;
                    order.addEntityInfo = true;
                    order.Activate(source);
                }
                // Runs whenever the list is non-null, even if no entry passed the checks.
                AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Veteran, source.sender);
            }

        }
    }
}
