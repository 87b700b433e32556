/*
 * A chart of AmountNumber results, each a single float, and ResourceRecipe holds one as resChart.
 * Set_ResResult fills resResults from an untyped list, and the casts fetch a chart by Enum or
 * string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class ResAmoutChart : DBClass
    {
        [Prototype("ResResult", false, false)]
        public AmountNumber[] resResults;

        public static explicit operator ResAmoutChart(Enum e)
        {
            return Globals.GetInstanceFromDB<ResAmoutChart>(e);
        }

        public static explicit operator ResAmoutChart(string e)
        {
            return Globals.GetInstanceFromDB<ResAmoutChart>(e);
        }

        /// <summary>
        /// Null or empty input leaves resResults unchanged. Otherwise a new array of list.Count
        /// replaces it, with null for any item that is not an AmountNumber.
        /// </summary>
        public void Set_ResResult(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.resResults = new AmountNumber[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.resResults[i] = list[i] as AmountNumber;
            }
        }
    }
}
