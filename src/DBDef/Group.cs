/*
 * Defines two database record types. GroupChallenge holds three integers keyed Physical, Mental
 * and Spirit. Group ties one GroupChallenge to two event collections, a description, an array of
 * preferred challenge types and an array of counted members. Both types are fetched from an enum
 * value or a string through Globals.GetInstanceFromDB. Group fills its two arrays from untyped
 * object lists through the Set_ methods named after each field's Prototype key.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace DBDef
{
    public class GroupChallenge : DBClass
    {
        [Prototype("Physical", false, true)]
        public int physical;

        [Prototype("Mental", false, true)]
        public int mental;

        [Prototype("Spirit", false, true)]
        public int spirit;


        static public explicit operator GroupChallenge(System.Enum e)
        {
            return Globals.GetInstanceFromDB<GroupChallenge>(e);
        }
        static public explicit operator GroupChallenge(string e)
        {
            return Globals.GetInstanceFromDB<GroupChallenge>(e);
        }
    }

    public class Group : DBClass
    {
        [Prototype("ChallengeLvl", false, true)]
        public GroupChallenge challengeLvl;

        [Prototype("EventsLoyalty", false, true)]
        public EventCollection eventLoyalty;

        [Prototype("EventsRoaming", false, true)]
        public EventCollection eventRoaming;

        [Prototype("DescriptionInfo", false, true)]
        public DescriptionInfo descriptionInfo;

        [Prototype("PreferredChallenge", true, true)]
        public EChallengeType[] preferredChallenges;

        [Prototype("Member", false, true)]
        public CountedMembers[] members;


        /// <summary>
        /// Unlike the string conversion below, this one is implicit, so any System.Enum value turns
        /// into a Group by database lookup without a written cast.
        /// </summary>
        static public implicit operator Group(System.Enum e)
        {
            return Globals.GetInstanceFromDB<Group>(e);
        }
        static public explicit operator Group(string e)
        {
            return Globals.GetInstanceFromDB<Group>(e);
        }

        /// <summary>
        /// A null or empty list leaves preferredChallenges as it was, which is null if it was never
        /// set; any other list replaces it with a new array of the same length.
        /// </summary>
        public void Set_PreferredChallenge(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            preferredChallenges = new EChallengeType[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // This unboxing cast throws when an element is null or of an unrelated type, where
                // the as casts in other setters store null instead.
                preferredChallenges[i] = (EChallengeType)list[i];
            }
        }

        public void Set_Member(List<object> list)
        {
            if (list == null || list.Count == 0)
                return;
            members = new CountedMembers[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                // An element that is not a CountedMembers is stored as null rather than raising an
                // error, so the list a, "x", b yields the array a, null, b.
                members[i] = list[i] as CountedMembers;
            }
        }
    }
}
