/*
 * Helper methods for showing subskills and tags in the UI. They pick a subskill's tag textures and
 * attach tag tooltips to objects. StripCAToRoot maps generic challenge attribute tag names to the
 * names for one challenge type. The file also has a factory for CountedTag and a map from
 * inventory slots to their blocking tags.
 */
using UnityEngine;
using DBDef;
using PrinoVio;
using Thea2.Client;
using System.Collections.Generic;

namespace Thea2.Common
{
    public class TagUtils
    {
        public TagUtils()
        {

        }

        /// <summary>
        /// Returns true for a null subskill. Otherwise it returns true only when the trigger group
        /// is DoAlternateAttack, DoAttack, DoCast or DoCastInstant, and false for every other
        /// group.
        /// </summary>
        public static bool IsSkillUsingDelay(Subskill ss)
        {
            if (ss != null)
            {
                if (ss.trigger.triggerGroup == DBDef.ETriggerGroupType.DoAlternateAttack || ss.trigger.triggerGroup == DBDef.ETriggerGroupType.DoAttack || ss.trigger.triggerGroup == DBDef.ETriggerGroupType.DoCast || ss.trigger.triggerGroup == DBDef.ETriggerGroupType.DoCastInstant)
                    return true;
                else
                    return false;
            }
            return true;
        }
        /// <summary>
        /// The texture comes from the Tags atlas using the icon tag's DescriptionInfo iconName. The
        /// fallback texture is returned when the subskill, its shortInfo or the damage icon is
        /// null. The two methods below work the same way for the trigger icon and the target icon.
        /// </summary>
        public static Texture2D GetDamageTexture(Subskill ss)
        {
            if (ss != null && ss.shortInfo != null && ss.shortInfo.damageIcon != null)
                return AssetManager.GetTexture(TextureAtlasses.Tags, ss.shortInfo.damageIcon.descriptionInfo.iconName);
            return ImageLibrary.GetFallbackTexture();
        }
        public static Texture2D GetTriggerTexture(Subskill ss)
        {
            if (ss != null && ss.shortInfo != null && ss.shortInfo.triggerTypeIcon != null)
                return AssetManager.GetTexture(TextureAtlasses.Tags, ss.shortInfo.triggerTypeIcon.descriptionInfo.iconName);
            return ImageLibrary.GetFallbackTexture();
        }
        public static Texture2D GetTargetingTexture(Subskill ss)
        {
            if (ss != null && ss.shortInfo != null && ss.shortInfo.targetIcon != null)
                return AssetManager.GetTexture(TextureAtlasses.Tags, ss.shortInfo.targetIcon.descriptionInfo.iconName);
            return ImageLibrary.GetFallbackTexture();
        }
        #region GENERIC_SKILL_TAGS
        /// <summary>
        /// GetOrAddComponent reuses an existing RolloverTooltip on the object. A null icon tag is
        /// still assigned and replaces any earlier dbTag. The trigger and targeting versions below
        /// differ only in which icon they read.
        /// </summary>
        public static void ApplyDamageTagTooltip(Subskill ss, GameObject go)
        {
            if (go != null && ss != null && ss.shortInfo != null)
            {
                Tag t = ss.shortInfo.damageIcon;
                RolloverTooltip rt = go.GetOrAddComponent<RolloverTooltip>();
                if (rt != null)
                    rt.dbTag = t;
            }
        }
        public static void ApplyTriggerTagTooltip(Subskill ss, GameObject go)
        {

            if (go != null && ss != null && ss.shortInfo != null)
            {
                Tag t = ss.shortInfo.triggerTypeIcon;
                RolloverTooltip rt = go.GetOrAddComponent<RolloverTooltip>();
                if (rt != null)
                    rt.dbTag = t;
            }
        }
        public static void ApplyTargetingTagTooltip(Subskill ss, GameObject go)
        {

            if (go != null && ss != null && ss.shortInfo != null)
            {
                Tag t = ss.shortInfo.targetIcon;
                RolloverTooltip rt = go.GetOrAddComponent<RolloverTooltip>();
                if (rt != null)
                    rt.dbTag = t;
            }
        }

        /// <summary>
        /// Maps generic tag names to the names for the given challenge type. For example,
        /// "TAG-CA_1" with TypeMental gives "TAG-INTELLIGENCE". Both "TAG-SHIELDING" and
        /// "TAG-SHIELD" map to the same shielding tag. Any other name, and any other challenge
        /// type, returns sourceName unchanged.
        /// </summary>
        public static string StripCAToRoot(string sourceName, DBDef.EChallengeType challengeType)
        {
            switch (challengeType)
            {
                case EChallengeType.TypePhysical:
                    switch (sourceName)
                    {
                        case "TAG-CA_1": return "TAG-STRENGTH";
                        case "TAG-CA_2": return "TAG-PERCEPTION";
                        case "TAG-CA_MAX_HEALTH": return "TAG-MAX_HEALTH_PHYSICAL";
                        case "TAG-CA_HEALTH": return "TAG-HEALTH_PHYSICAL";
                        case "TAG-SHIELDING":
                        case "TAG-SHIELD": return "TAG-SHIELDING_PHYSICAL";
                    }
                    break;
                case EChallengeType.TypeMental:
                    switch (sourceName)
                    {
                        case "TAG-CA_1": return "TAG-INTELLIGENCE";
                        case "TAG-CA_2": return "TAG-WISDOM";
                        case "TAG-CA_MAX_HEALTH": return "TAG-MAX_HEALTH_MENTAL";
                        case "TAG-CA_HEALTH": return "TAG-HEALTH_MENTAL";
                        case "TAG-SHIELDING":
                        case "TAG-SHIELD": return "TAG-SHIELDING_MENTAL";
                    }
                    break;
                case EChallengeType.TypeSpirit:
                    switch (sourceName)
                    {
                        case "TAG-CA_1": return "TAG-MYSTICISM";
                        case "TAG-CA_2": return "TAG-DESTINY";
                        case "TAG-CA_MAX_HEALTH": return "TAG-MAX_HEALTH_SPIRIT";
                        case "TAG-CA_HEALTH": return "TAG-HEALTH_SPIRIT";
                        case "TAG-SHIELDING":
                        case "TAG-SHIELD": return "TAG-SHIELDING_SPIRIT";
                    }
                    break;
            }
            return sourceName;
        }

        /// <summary>
        /// Creates a new CountedTag directly, without a database lookup, so its dbName stays null.
        /// </summary>
        public static CountedTag FactoryCountedTag(Tag t, float f)
        {
            return new CountedTag { tag = t, amount = f };
        }

        /// <summary>
        /// Maps seven inventory slots to their TAG blocking values. A slot not listed here has no
        /// entry, and indexing with it throws KeyNotFoundException. Because Tag has an implicit
        /// cast from Enum, a value from this map can be used where a Tag is expected.
        /// </summary>
        public static Dictionary<EInventorySlot, TAG> inventorySlotToBlockTag = new Dictionary<EInventorySlot, TAG>()
        {
            { EInventorySlot.Armour, TAG.BLOCKED_ARMOUR },
            { EInventorySlot.Companion, TAG.BLOCKED_COMPANION },
            { EInventorySlot.Jewellery, TAG.BLOCKED_JEWELLERY },
            { EInventorySlot.LeftHand, TAG.BLOCKED_LEFT_HAND },
            { EInventorySlot.RightHand, TAG.BLOCKED_RIGHT_HAND },
            { EInventorySlot.SpecialItem, TAG.BLOCKED_SPECIAL_ITEM },
            { EInventorySlot.Tool, TAG.BLOCKED_TOOL },
        };
        #endregion
    }
}
