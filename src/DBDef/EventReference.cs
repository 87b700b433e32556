/*
 * Points at one event by module name and integer event ID, and EventCollection holds arrays of
 * these. The casts resolve a stored reference by Enum or string key through
 * Globals.GetInstanceFromDB.
 */
namespace DBDef
{
    using System;
    using Thea2.Common;

    public class EventReference : DBClass
    {
        [Prototype("ModuleName", false, true)]
        public string moduleName;
        [Prototype("EventID", false, false)]
        public int eventID;

        public static explicit operator EventReference(Enum e)
        {
            return Globals.GetInstanceFromDB<EventReference>(e);
        }

        public static explicit operator EventReference(string e)
        {
            return Globals.GetInstanceFromDB<EventReference>(e);
        }
    }
}
