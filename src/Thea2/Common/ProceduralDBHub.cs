/*
 * Looks up procedural skills by numeric marker through the global GetSkillByProceduralIDMarker
 * function. A 15-digit marker names a sub-skill: its first digit is a 1-based index into the skill
 * found from the remaining 14 digits.
 */
using System;
using UnityEngine;
using PrinoVio;
using DBDef;

namespace Thea2.Common
{
	public class ProceduralDBHub
	{
		public ProceduralDBHub()
		{

		}

        public static DBClass GetProcedural(long markerID)
        {
            string marker = markerID.ToString();
            // A 15-digit long goes through the string path so its sub-skill is picked out; a long
            // of any other length is looked up directly.
            if (marker.Length == 15)
            {
                return GetProcedural(marker);
            }

            return Globals.CallFunction("GetSkillByProceduralIDMarker", new System.Object[] { markerID }) as DBDef.Skill;
        }

        public static DBClass GetProcedural(string markerID)
        {
            // A null marker has no length and falls to the default, returning null.
            switch (markerID?.Length)
            {
                case SkillGenerator.IDMarkerLength:
                    try
                    {
                        long id = Convert.ToInt64(markerID);

                        DBDef.Skill newSkill = Globals.CallFunction("GetSkillByProceduralIDMarker", new System.Object[] { id }) as DBDef.Skill;

                        return newSkill;
                    }
                    catch
                    {
                        return null;
                    }

                case SkillGenerator.IDSubSkillMarkerLength:
                    try
                    {
                        string shortstring = markerID.Substring(1);
                        long id = Convert.ToInt64(shortstring);
                        int subid = Convert.ToInt32(markerID[0].ToString());

                        DBDef.Skill newSkill = Globals.CallFunction("GetSkillByProceduralIDMarker", new System.Object[] { id }) as DBDef.Skill;

                        // Example: "312345678901234" loads skill 12345678901234 and returns its
                        // third sub-skill; a leading 0, a non-digit, a missing skill or a short
                        // sub-skill list ends in the catch and returns null.
                        return newSkill.skillSubskills[subid-1];
                    }
                    catch
                    {
                        return null;
                    }

                default:
                    return null;
            }
        }
    }
}
