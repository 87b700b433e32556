/*
 * Defines a subskill record and a reference wrapper for it. Subskill holds animation and sound
 * names, a description, short display info, a float delay, a trigger, a targets selector, an
 * activation script, an array of challenge types, an optional child effect and an array of
 * per-level attributes. SubskillReference pairs a Subskill with an optional flag, and Subskill
 * uses it for its child effect, so subskills can chain. Both types are fetched by enum or string
 * through Globals.GetInstanceFromDB, and Subskill's two arrays are filled from untyped object
 * lists by its Set_ methods.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    /// <summary>
    /// Wraps a Subskill with a bool keyed Optional, so the same subskill can be referenced with or
    /// without that flag.
    /// </summary>
    public class SubskillReference : DBClass
    {
        [Prototype("Subskill", false, true)]
        public Subskill subskill;

        [Prototype("Optional", false, false)]
        public bool optional;


        static public explicit operator SubskillReference(System.Enum e)
        {
            return Globals.GetInstanceFromDB<SubskillReference>(e);
        }
        static public explicit operator SubskillReference(string e)
        {
            return Globals.GetInstanceFromDB<SubskillReference>(e);
        }
    }

    public class Subskill : DBClass
    {
        [Prototype("Animation", false, true)]
        public string animation;

        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;

        [Prototype("ShortInfo", false, false)]
        public SubSkillShortInfo shortInfo;

        [Prototype("Sound", false, true)]
        public string sound;

        [Prototype("Delay", false, false)]
        public float delay;

        [Prototype("Trigger", false, true)]
        public Trigger trigger;

        [Prototype("Targets", false, false)]
        public TargetsSelector targets;

        [Prototype("Activation", false, true)]
        public Script activation;

        /// <summary>
        /// An enum array, filled by Set_ChallengeType through an unboxing cast rather than an as
        /// cast.
        /// </summary>
        [Prototype("ChallengeType", true, false)]
        public EChallengeType[] challengeTypes;

        /// <summary>
        /// Links to another subskill through a SubskillReference, so one subskill can lead to
        /// another.
        /// </summary>
        [Prototype("ChildEffect", false, false)]
        public SubskillReference childEffect;

        [Prototype("SubskillAttributesOnLevel", false, false)]
        public SkillAttributesOnLevel[] subskillAttributesOnLevels;


        static public explicit operator Subskill(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Subskill>(e);
        }
        static public explicit operator Subskill(string e)
        {
            return Globals.GetInstanceFromDB<Subskill>(e);
        }

        /// <summary>
        /// A null or empty list keeps challengeTypes as it was; otherwise it is replaced by an
        /// array of the list's length.
        /// </summary>
        public void Set_ChallengeType(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            challengeTypes = new EChallengeType[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // This unboxing cast throws for a null element or one of an unrelated type, unlike
                // the as casts elsewhere, which store null.
                challengeTypes[i] = (EChallengeType)list[i];
            }
        }

        /// <summary>
        /// Each call replaces subskillAttributesOnLevels as a whole.
        /// </summary>
        public void Set_SubskillAttributesOnLevel(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            subskillAttributesOnLevels = new SkillAttributesOnLevel[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // A non-SkillAttributesOnLevel element is stored as null rather than raising an
                // error.
                subskillAttributesOnLevels[i] = list[i] as SkillAttributesOnLevel;
            }
        }
    }
}
