/*
 * Configures a trader: a cancel-lock flag and four Script fields, named for confirming a lock,
 * changing buying and selling values and a post-confirm step. It also lists the items and subraces
 * on offer. Set_TradeableItems and Set_TradeableSubraces fill those two arrays from untyped lists,
 * and the casts fetch a profile by Enum or string key.
 */
namespace DBDef
{
    using System;
    using System.Collections.Generic;
    using Thea2.Common;

    public class TraderProfile : DBClass
    {
        [Prototype("CancelLock", false, false)]
        public bool cancelLock;
        [Prototype("ConfirmLockScript", false, false)]
        public Script confirmLockScript;
        [Prototype("BuingValueModify", false, false)]
        public Script buingValueModify;
        [Prototype("SellingValueModify", false, false)]
        public Script sellingValueModify;
        [Prototype("PostConfirmScript", false, false)]
        public Script postConfirmScript;
        [Prototype("TradeableItems", false, false)]
        public ItemCargo[] tradeableItems;
        [Prototype("TradeableSubraces", false, false)]
        public CountedMembers[] tradeableSubraces;

        public static explicit operator TraderProfile(Enum e)
        {
            return Globals.GetInstanceFromDB<TraderProfile>(e);
        }

        public static explicit operator TraderProfile(string e)
        {
            return Globals.GetInstanceFromDB<TraderProfile>(e);
        }

        /// <summary>
        /// Null or empty input leaves tradeableItems unchanged. Otherwise a new array holds each
        /// item cast to ItemCargo, with null for items of any other type.
        /// </summary>
        public void Set_TradeableItems(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.tradeableItems = new ItemCargo[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.tradeableItems[i] = list[i] as ItemCargo;
            }
        }

        /// <summary>
        /// Same rule for tradeableSubraces, with CountedMembers items. When the list is not empty,
        /// the array length always matches list.Count.
        /// </summary>
        public void Set_TradeableSubraces(List<object> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return;
            }
            this.tradeableSubraces = new CountedMembers[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                this.tradeableSubraces[i] = list[i] as CountedMembers;
            }
        }
    }
}
