/*
 * Digit lengths of procedural skill markers: 14 plain, 15 with a sub-skill prefix.
 */
using UnityEngine;
using PrinoVio;

namespace Thea2.Common
{
    public class SkillGenerator
    {
        public const int IDMarkerLength = 14;
        public const int IDSubSkillMarkerLength = 15;

        public SkillGenerator()
        {
        }
    }
}
