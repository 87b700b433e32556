/*
 * Turns database skill definitions into per-item skill instances whose numbers depend on a level
 * between 0 and 5. At load, InitializeItems sorts every skill into the skill packs it qualifies
 * for. Instantiate derives a level from an item's gray essence divided by the skill's summed base
 * essence cost, or takes a forced level. RecalculateSubskillAttributes interpolates each
 * subskill's attributes between the level entries around that level and stores them as
 * InterpolatedSkillAttributes. SetLevel invalidates those attributes and the cached power, which
 * the getters rebuild lazily.
 */
using Thea2.Server;
using Thea2.Client;
using System.Collections.Generic;
using ProtoBuf;
using System.Linq;
using PrinoVio;
using System;
using System.Collections;
using Thea2.Common;
using System.Diagnostics;

namespace Thea2.General
{
    [ProtoContract]
    public class InterpolatedSkillAttributes

	{
		/// <summary>
		/// Keyed by attribute identifier; t0 holds the string value and t1 the interpolated number.
		/// </summary>
		[ProtoMember(1)] public NetDictionary<string, Multitype<string, FInt>> attributes;
        [ProtoMember(2)] public Multitype<string, FInt> mainAtt;
        [ProtoMember(3)] public Multitype<string, FInt> secondaryAtt;
        [ProtoMember(4)] public float subskillPower;

        public FInt GetFInt(string paramName)
        {
            if (attributes != null && attributes.ContainsKey(paramName)) return attributes[paramName].t1;
            else return FInt.ZERO;
        }

        public FInt GetFIntMain()
        {
            if (mainAtt != null) return mainAtt.t1;
            else return FInt.ZERO;
        }
        public FInt GetFIntSecondary()
        {
            if (secondaryAtt != null) return secondaryAtt.t1;
            else return FInt.ZERO;
        }

        /// <summary>
        /// Missing attributes give an empty string, while the name getters below give null.
        /// </summary>
        public String GetString(string paramName, DBDef.EChallengeType challengeType = DBDef.EChallengeType.TypePhysical) {
            if (attributes != null && attributes.ContainsKey(paramName)) return TagUtils.StripCAToRoot(attributes[paramName].t0, challengeType);
            else return string.Empty;
		}

		public String GetMainName(DBDef.EChallengeType challengeType = DBDef.EChallengeType.TypePhysical)
        {
            if (mainAtt != null) return TagUtils.StripCAToRoot(mainAtt.t0, challengeType);
            else return null;
        }

		public String GetSecondaryName(DBDef.EChallengeType challengeType = DBDef.EChallengeType.TypePhysical) {
			if (secondaryAtt != null) return TagUtils.StripCAToRoot(secondaryAtt.t0, challengeType);
			else return null;
		}


        public UnityEngine.Texture GetMainAttributeTexture(DBDef.Subskill ss) {
            // A missing main attribute or tag name falls back to the library's fallback texture
            // instead of an atlas lookup.
            if (mainAtt == null || mainAtt.t0 == null) return ImageLibrary.GetFallbackTexture();
            var tag = Globals.GetInstanceFromDB<DBDef.Tag>(mainAtt.t0);
            return AssetManager.GetTexture(TextureAtlasses.Tags, SkillInstance.Icon(tag, ss));
        }


        public UnityEngine.Texture GetSecondaryAttributeTexture(DBDef.Subskill ss) {
            if (secondaryAtt == null || secondaryAtt.t0 == null) return ImageLibrary.GetFallbackTexture();
            var tag = Globals.GetInstanceFromDB<DBDef.Tag>(secondaryAtt.t0);
            return AssetManager.GetTexture(TextureAtlasses.Tags, SkillInstance.Icon(tag, ss));
        }
    }

    [ProtoContract]
    public class SkillInstance
    {
        [ProtoMember(1)] public DBReference<DBDef.Skill> source;
        [ProtoMember(3)] public FInt level;
        [ProtoMember(4)] public float power;
        [ProtoMember(5)] public int charges;
        [ProtoMember(6)] public bool powerDirty;
        [ProtoMember(7)] public EntityReference<ItemBase> skillItemSource;
        [ProtoMember(8)] public float delayMultiplier;

        /// <summary>
        /// Filled by InitializeItems; Clear empties only the cost cache and leaves this map as it
        /// is.
        /// </summary>
        public static Dictionary<DBDef.SkillPack, List<DBDef.Skill>> skillPacks = new Dictionary<DBDef.SkillPack, List<DBDef.Skill>>();
        public static void Clear() {
            skillPerEssenceCost.Clear();
        }

        /// <summary>
        /// Memoized essence cost per skill, filled on first GetCost.
        /// </summary>
        static Dictionary<DBDef.Skill, FInt> skillPerEssenceCost = new Dictionary<DBDef.Skill, FInt>();
        public static FInt GetCost(DBDef.Skill s) {
            // Cost is the sum of all base essence amounts, e.g. amounts 2 and 3 give 5; a skill
            // without base essence is cached as 0.
            if (!skillPerEssenceCost.ContainsKey(s)) {
                if (s.baseEssence == null) {
                    skillPerEssenceCost[s] = new FInt(0);
                    return skillPerEssenceCost[s];
                }
                FInt r = new FInt();
                foreach (DBDef.CountedTag e in s.baseEssence) r += e.amount;
                skillPerEssenceCost[s] = r;
            }
            return skillPerEssenceCost[s];
        }


        static DBDef.Tag t;
        static DBDef.Tag GrayEssence() {
            if (t == null) t = DBDef.TAG.ESSENCE_GRAY;
            return t;
        }
        
        /// <summary>
        /// Runs as a coroutine, yielding once per skill so the splash screen can show progress.
        /// </summary>
        public static IEnumerator InitializeItems() {
            float t = UnityEngine.Time.realtimeSinceStartup;
            List<DBDef.Skill> skills = Globals.GetTypeFromDB<DBDef.Skill>();

            List<DBDef.SkillPack> skillPackList = Globals.GetTypeFromDB<DBDef.SkillPack>();
            Dictionary<DBDef.SkillPack, HashSet<DBDef.Skill>> guaranteedSkills = new Dictionary<DBDef.SkillPack, HashSet<DBDef.Skill>>();
            if (skillPackList != null) {
                foreach (DBDef.SkillPack sp in skillPackList) {
                    // Packs without guaranteed skills get no entry, so ContainsKey below doubles
                    // as the check for having any.
                    if (sp.guarantedSkills == null || sp.guarantedSkills.Length == 0) continue;
                    guaranteedSkills[sp] = new HashSet<DBDef.Skill>();
                    foreach (var gSkill in sp.guarantedSkills)
                        guaranteedSkills[sp].Add(gSkill);
                }
            }


            if (skills != null) {
                int index = 0;
                foreach (DBDef.Skill s in skills) {
                    index++;
                    foreach (DBDef.SkillPack sp in skillPackList) {
                        bool addToThisSP = false;
                        // A guaranteed skill joins regardless of rarity or filters; otherwise
                        // rarity must lie inside the pack's inclusive range and both sides must
                        // list group filters.
                        if (guaranteedSkills.ContainsKey(sp) && guaranteedSkills[sp].Contains(s)) addToThisSP = true;
                        else if (sp.rarityRange.minimumCount <= s.rarity && sp.rarityRange.maximumCount >= s.rarity &&
                            s.skillGroupFilters != null && s.skillGroupFilters.Length > 0 &&
                            sp.skillGroupFilters != null && sp.skillGroupFilters.Length > 0) {

                            // A skill fits the pack when any one filter group accepts it. Within a
                            // group every NecessaryType name must be present, no ForbiddenType
                            // name may be present, and if OptionalType names exist at least one
                            // must be present. E.g. a group needing "fire", with optional "melee"
                            // or "ranged" and forbidden "undead", accepts a skill tagged fire and
                            // ranged but rejects one tagged fire alone.
                            foreach (DBDef.SkillGroupFilters sgf in sp.skillGroupFilters) {
                                bool fits = true;
                                bool forbiddenPresent = false;
                                bool mandatoryPresent = false;
                                bool hasMandatories = false;

                                foreach (DBDef.SkillGroupSingleFilter sf in sgf.skillGroupSingleFilter) {

                                    if (sf.requirement == DBDef.EScopeType.ForbiddenType) {
                                        foreach (string ss in s.skillGroupFilters) {
                                            if (ss == sf.name) {
                                                forbiddenPresent = true;
                                                break;
                                            }
                                        }
                                        // Breaking leaves fits true, but forbiddenPresent rejects
                                        // the group below.
                                        if (forbiddenPresent) break;
                                        continue;
                                    } else if (sf.requirement == DBDef.EScopeType.OptionalType) {
                                        hasMandatories = true;
                                        foreach (string ss in s.skillGroupFilters) {
                                            if (ss == sf.name) {
                                                mandatoryPresent = true;
                                                break;
                                            }
                                        }
                                        continue;
                                    } else if (sf.requirement == DBDef.EScopeType.NecessaryType) {
                                        bool isIncluded = false;
                                        foreach (string ss in s.skillGroupFilters) {
                                            if (ss == sf.name) {
                                                isIncluded = true;
                                                break;
                                            }
                                        }
                                        if (!isIncluded) {
                                            fits = false;
                                            break;
                                        }
                                        continue;
                                    }
                                }
                                if (fits && !forbiddenPresent) {
                                    if (!hasMandatories || mandatoryPresent) {
                                        addToThisSP = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (addToThisSP) {
                            if (!skillPacks.ContainsKey(sp)) {
                                skillPacks[sp] = new List<DBDef.Skill>();
                            }
                            skillPacks[sp].Add(s);
                        }
                    }

                    // Progress is the ratio of skills handled so far, e.g. 50 of 200 gives 0.25.
                    yield return Splash.Update("[" + index + "/" + skills.Count + "]", (float)index / (float)skills.Count, Splash.LoadingProcess.InitializeSkillLibrary);
                }
            }
            if (HoneyDebug.Get().loadingPerformance) {
                foreach (var sp2 in skillPacks) {
                    LogUtils.Log("SP", "Skill pack " + sp2.Key.dbName + " contains " + sp2.Value.Count + " items");
                }
                LogUtils.PrintLog("SP");
                UnityEngine.Debug.Log("(T) SkillInstance creation took: "+ (UnityEngine.Time.realtimeSinceStartup - t));
            }
         }
        public static SkillInstance Instantiate(DBDef.Skill source, ItemBase item, float essenceScale = 1) {
            // With min 0 and max FInt.MAX neither bound applies here; SetLevel later clamps the
            // level to 0 to 5.
            FInt level = TopLevelWithinRange(source, item.attributes.GetFinalDictionary(), FInt.ZERO, FInt.MAX, essenceScale);
            SkillInstance result = Instantiate(source, level);
            result.delayMultiplier = item.GetResourceType().delay;
            return result;
        }
        public static SkillInstance Instantiate(DBDef.Skill source, FInt forcedLevel) {
            SkillInstance result = new SkillInstance();
            result.source = source;
            result.powerDirty = true;
			// Unity's integer Random.Range excludes its upper bound, hence the +1 to make the
			// charge range inclusive; skills without a charges counter get 0.
			result.charges = source.chargesCounter != null ? UnityEngine.Random.Range(source.chargesCounter.chargesCount.minimumCount, source.chargesCounter.chargesCount.maximumCount + 1) : 0;
			// A level of zero or below is replaced with 1, so a forced instance never starts at
			// level 0.
			if (forcedLevel > 0) result.SetLevel(forcedLevel);
            else result.SetLevel(FInt.ONE);
            // Attributes are built eagerly so the missing-attributes check can report at creation.
            result.RecalculateSubskillAttributes();
            if (result.currentSkillAttributes == null) {
                UnityEngine.Debug.LogError("[ERROR]No attributes produced!");
            }
            return result;
        }
        public static FInt TopLevelWithinRange(DBDef.Skill skill, NetDictionary<DBReference<DBDef.Tag>, FInt> targetAttributes, FInt min, FInt max, float essenceScale = 1) {
            FInt bestLevel = FInt.ZERO;
            // Without gray essence the level starts at zero; otherwise e.g. 12 gray essence at
            // scale 0.5 gives 6, which a cost of 3 turns into level 2.
            if (targetAttributes.ContainsKey(GrayEssence())) bestLevel = targetAttributes[GrayEssence(), true];
            if (essenceScale != 1) bestLevel *= essenceScale;
            // A skill with no base essence has cost zero here, so its level falls back to zero
            // before the bounds apply.
            FInt cost = GetCost(skill);
            bestLevel = cost > 0 ? bestLevel / cost : FInt.ZERO;

            // A bound of zero or less is treated as absent.
            if (min > 0 && min > bestLevel) bestLevel = min;
            if (max > 0 && max < bestLevel) bestLevel = max;

            return bestLevel;
        }
        public static FInt CalculateLevelForEssence(float baseCost, float perLevelGrowth, FInt essenceValue) {
            // E.g. base cost 10 and growth 2 make each level cost 20, so 40 essence gives level 2.
            return essenceValue / new FInt(baseCost * perLevelGrowth);
		}

        
		public static string Icon(DBDef.Tag t, DBDef.Subskill ss) {
			if (t == null || ss.challengeTypes == null || ss.challengeTypes.Length == 0) return null;
			// A subskill covering all three challenge types uses the tag's own icon; only CA_1 and
			// CA_2 are split per challenge type.
			if (ss.challengeTypes.Length == 3) return t.descriptionInfo.iconName;
			string res = null;
            if (t == DBDef.TAG.CA_1) {
                foreach (var ct in ss.challengeTypes) {
                    // Icon names are joined with "|", e.g. CA_1 with physical and spirit types
                    // gives "StrengthIcon|MysticismIcon"; the first name is appended to null,
                    // which C# treats as empty.
                    if (res != null) res += "|";
                    if (ct == DBDef.EChallengeType.TypePhysical) res += "StrengthIcon";
                    else if (ct == DBDef.EChallengeType.TypeMental) res += "IntelligenceIcon";
                    else if (ct == DBDef.EChallengeType.TypeSpirit) res += "MysticismIcon";
                }
            } else if (t == DBDef.TAG.CA_2) {
                foreach (var ct in ss.challengeTypes) {
                    if (res != null) res += "|";
                    if (ct == DBDef.EChallengeType.TypePhysical) res += "PerceptionIcon";
                    else if (ct == DBDef.EChallengeType.TypeMental) res += "WisdomIcon";
                    else if (ct == DBDef.EChallengeType.TypeSpirit) res += "DestinyIcon";
                }
            } else return t.descriptionInfo.iconName;
			return res;
		}

        public float GetDelayMultiplier()
        {
            // Zero counts as not set, e.g. an instance made through the level-only Instantiate,
            // and is replaced with 1 on first read.
            if (delayMultiplier == 0) delayMultiplier = 1;
            return delayMultiplier;
        }

        public float GetPower()
        {
            if (powerDirty)
            {
                // The flag is cleared before the scripted call, so power is recomputed once per
                // invalidation and the stored value is returned afterwards.
                powerDirty = false;
                Globals.CallFunction("CalculateSkillPower", this);
            }
            return power;
        }

        public void SetPower(float power)
        {
            this.power = power;
        }

        public FInt GetLevel()
        {
            return level;
        }

        public void SetLevel(FInt level)
        {
            // Levels are clamped to 0 to 5; only a real change throws away the cached attributes
            // and power.
            if (level < 0) level = FInt.ZERO;
            if (level > 5) level = new FInt(5);

            if (this.level != level)
            {
                this.level = level;
                currentSkillAttributes = null;
                powerDirty = true;
            }
        }

        public void SetPowerDirty()
        {
            powerDirty = true;
        }

        /// <summary>
        /// Not a ProtoMember, so protobuf-net does not serialize it; it starts null after
        /// deserialization and GetCurrentSkillAttributes rebuilds it on demand.
        /// </summary>
        NetDictionary<DBDef.Subskill, InterpolatedSkillAttributes> currentSkillAttributes;
        public NetDictionary<DBDef.Subskill, InterpolatedSkillAttributes> GetCurrentSkillAttributes() {
            if (currentSkillAttributes == null) {
                RecalculateSubskillAttributes();
            }
            return currentSkillAttributes;
        }
        public FInt GetFloatAttribute(DBDef.Subskill s, string name) {
            var subskillAttributes = GetCurrentSkillAttributes();
            if (subskillAttributes == null) return FInt.ZERO;
            if (subskillAttributes.ContainsKey(s))
                return subskillAttributes[s].GetFInt(name);
            return FInt.ZERO;
        }

        public void RecalculateSubskillAttributes() {
            currentSkillAttributes = new NetDictionary<DBDef.Subskill, InterpolatedSkillAttributes>();
            foreach (DBDef.Subskill ss in source.Get().skillSubskills) {
                if (ss.subskillAttributesOnLevels.Length == 0) {
                    UnityEngine.Debug.LogError("[ERROR]Lack of attributes for subskill " + ss.dbName);
                }
                int levelMinPos = 0;
                int levelMaxPos = 0;
                FInt modifier = FInt.ZERO;

				// With entries listed in ascending level order, levelMinPos ends on the last entry
				// at or below the level and levelMaxPos on the first entry above it. E.g. entries
				// at levels 1, 3 and 5 with level 2 give positions 0 and 1 and modifier
				// (2-1)/(3-1) = 0.5; level 3 gives positions 1 and 2 with modifier 0.
				for (int i = 0; i < ss.subskillAttributesOnLevels.Length; i++) {
					if (ss.subskillAttributesOnLevels[i].level <= level && ss.subskillAttributesOnLevels[levelMinPos].level < ss.subskillAttributesOnLevels[i].level) {
						levelMinPos = i;
                    } else if (ss.subskillAttributesOnLevels[i].level >= level) {
						if (levelMaxPos == 0 || ss.subskillAttributesOnLevels[levelMaxPos].level > ss.subskillAttributesOnLevels[i].level) {
							levelMaxPos = i;
							break;
						}
                    }
				}
                // When no entry lies above the level, levelMaxPos stays 0 and the modifier can
                // come out negative, but Mathf.Lerp clamps its factor to 0..1, so the lower
                // entry's values are used.
                if (levelMaxPos != levelMinPos) modifier = (level - ss.subskillAttributesOnLevels[levelMinPos].level)/(float)(ss.subskillAttributesOnLevels[levelMaxPos].level - ss.subskillAttributesOnLevels[levelMinPos].level);

				var n = new InterpolatedSkillAttributes();
                var level2Max = ss.subskillAttributesOnLevels[levelMaxPos];
                var level2Min = ss.subskillAttributesOnLevels[levelMinPos];
                // Names come from the lower entry; only the amounts are blended between the two
                // entries.
                if (level2Min.mainAtt != null) n.mainAtt = new Multitype<string, FInt>(level2Min.mainAtt.tag.dbName, UnityEngine.Mathf.Lerp(level2Min.mainAtt.amount, level2Max.mainAtt.amount, modifier.ToFloat()));

                if (level2Min.secondaryAtt != null) n.secondaryAtt = new Multitype<string, FInt>(level2Min.secondaryAtt.tag.dbName, UnityEngine.Mathf.Lerp(level2Min.secondaryAtt.amount, level2Max.secondaryAtt.amount, modifier.ToFloat()));
                
				if (level2Min.subskillAttributes != null) { 
					n.attributes = new NetDictionary<string, Multitype<string, FInt>>();
					// Attributes of the two entries are paired by index, not by identifier; the
					// string value always comes from the lower entry.
					for (int i = 0; i < level2Min.subskillAttributes.Length; i++)
					{
						string a = level2Min.subskillAttributes[i].identifier;
						string b = level2Min.subskillAttributes[i].attributeStringValue;
						float c = UnityEngine.Mathf.Lerp(level2Min.subskillAttributes[i].attributeFloatValue, level2Max.subskillAttributes[i].attributeFloatValue, modifier.ToFloat());

						n.attributes[a] = new Multitype<string, FInt>(b, c);
					}
				}
				currentSkillAttributes[ss] = n;
			}
		}

        public DBDef.Tag GetGeneralMainTag(DBDef.Subskill ss) {
            if (GetCurrentSkillAttributes() != null && GetCurrentSkillAttributes().ContainsKey(ss) &&
                GetCurrentSkillAttributes()[ss].mainAtt != null) {
                // The stored main attribute name is looked up again as a database tag; null when
                // the subskill has no main attribute.
                string dbName = GetCurrentSkillAttributes()[ss].mainAtt.t0;
                return Globals.GetInstanceFromDB<DBDef.Tag>(dbName);
            } else return null;
        }
        
        public FInt GetGeneralMainMultiplier(DBDef.Subskill ss) {
            if (GetCurrentSkillAttributes() != null && GetCurrentSkillAttributes().ContainsKey(ss) &&
                GetCurrentSkillAttributes()[ss].mainAtt != null) {
                // Returns the interpolated main amount for the current level, or zero when the
                // subskill has none.
                return GetCurrentSkillAttributes()[ss].mainAtt.t1;
            } else return FInt.ZERO;
        }
	}
}
