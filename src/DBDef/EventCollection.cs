/*
 * Lists EventReference entries, and Faction and Settlement hold these as their event fields.
 * Set_Event turns an untyped list into the events array, and the casts fetch a collection by Enum
 * or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class EventCollection : DBClass
    {
        [Prototype("Event", false, true)]
        public EventReference[] events;

        public static explicit operator EventCollection(Enum e)
        {
            return Globals.GetInstanceFromDB<EventCollection>(e);
        }

        public static explicit operator EventCollection(string e)
        {
            return Globals.GetInstanceFromDB<EventCollection>(e);
        }

        /// <summary>
        /// Null or empty input leaves events unchanged. Otherwise each item is cast with as, so any
        /// item that is not an EventReference gives a null slot.
        /// </summary>
        public void Set_Event(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.events = new EventReference[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.events[i] = list[i] as EventReference;
            }
        }
    }
}
