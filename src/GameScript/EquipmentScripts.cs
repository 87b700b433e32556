using DBDef;
using Thea2.General;
using Thea2.Server;

namespace GameScript
{
    /// <summary>
    /// Activations of the passive ("WAct_") subskills, which work on the character's attributes
    /// whenever they are computed (AttributeScripts.AttributesProcessing through CollectPassives):
    /// the skills a character has learnt, its effects and the skills of its equipped items.
    /// </summary>
    public class EquipmentScripts : ScriptBase
    {
        /// <summary>
        /// Adds the subskill's main attribute at the skill's level (SubskillAttributesOnLevel
        /// MainAtt: the tag and its amount) to the character, e.g. a blade's +2 strength while it
        /// is equipped.
        /// </summary>
        [Script(null)]
        public static void WAct_AttributeBonus(InterpolatedSkillAttributes isa, SkillInstance si, Subskill ss, Character character, AttributeChanges changes)
        {
            if (isa == null || isa.mainAtt == null || changes == null)
            {
                return;
            }
            Tag tag = Thea2.Common.Globals.GetInstanceFromDB<Tag>(isa.mainAtt.t0);
            changes.Add(tag, isa.mainAtt.t1);
        }
    }
}
