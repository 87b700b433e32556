using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;

namespace GameScript
{
    /// <summary>
    /// The scripts the shipped card skills name (DataBase/Skills.xml): where an attack may hit
    /// (a subskill's TargetScript, called by NetSkill.FindValidTargets with the battlefield, the
    /// skill and the slot it was played to) and what it does when its queue item resolves (the
    /// Activation, called by NetSkill.Activate with the battlefield, the item, the local stack,
    /// the items resolved before it and the battle's random source).
    /// Targets are battlefield slots (0 .. 4 x size - 1) or, for a card that is not on the field,
    /// its card id (ids start above the slots); NetBattlefield.ConvertPositionIDToCard reads both.
    /// </summary>
    public class CardSkillScripts : ScriptBase
    {
        /// <summary>
        /// The foes a melee attack reaches from the slot it was played to: the living foe in the
        /// opposing melee slot of the same column if there is one, else every living foe on the
        /// opposing rows, else (the foe side has no card on the field) every living foe character
        /// by its card id. Null when no foe lives.
        /// </summary>
        [Script(null)]
        public static List<int> Targets_OpposingCardInReach(NetBattlefield bf, NetSkill skill, int castingPosition)
        {
            NetCard owner = skill.GetOwner(bf);
            if (owner == null)
            {
                return null;
            }
            int playerID = owner.PlayerOwnerID;

            if (bf.IsBattleSlot(castingPosition))
            {
                int front = bf.GetOpposingMeleeSlotInFront(castingPosition);
                if (IsLiving(bf.GetCardFromBattleSlot(front)))
                {
                    return new List<int> { front };
                }
            }

            var targets = new List<int>();
            foreach (int slot in bf.GetOpposingLivingCardsBFPositions(playerID))
            {
                if (IsLiving(bf.GetCardFromBattleSlot(slot)))
                {
                    targets.Add(slot);
                }
            }
            if (targets.Count > 0)
            {
                return targets;
            }

            foreach (NetCard card in bf.GetOpposingSideLivingCards(playerID))
            {
                if (card.CharacterType && !card.InGraveyerd)
                {
                    targets.Add(card.CardID);
                }
            }
            return targets.Count > 0 ? targets : null;
        }

        /// <summary>
        /// Normal damage (the shield takes it first) to each living target, as much as the caster's
        /// casting strength for the skill (the skill's factor times the caster's attribute).
        /// </summary>
        [Script(null)]
        public static void Act_NormalDamage(NetBattlefield bf, NetQueueItem q, List<NetQueueItem> stack, List<NetQueueItem> previousItems, MHRandom random)
        {
            if (q == null || NetType.IsNullOrEmpty(q.Targets))
            {
                return;
            }
            NetSkill skill = q.GetNetSkill(bf);
            NetCard caster = skill.GetOwner(bf);
            if (caster == null)
            {
                return;
            }
            FInt damage = caster.GetSkillCastingStrength(skill);
            foreach (int target in q.Targets.value)
            {
                NetCard card = bf.ConvertPositionIDToCard(target);
                if (IsLiving(card))
                {
                    card.ReciveNormalDamage(damage, bf, q, target);
                }
            }
        }

        static bool IsLiving(NetCard card)
        {
            return card != null && card.GetCA_HEALTH() > 0;
        }
    }
}
