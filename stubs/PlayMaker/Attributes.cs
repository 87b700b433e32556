// Stands in for PlayMaker's action attributes (HutongGames.PlayMaker.ActionCategory and ActionCategoryAttribute).
using System;

namespace HutongGames.PlayMaker
{
    /// <summary>The built-in action categories the game's actions use.</summary>
    public enum ActionCategory
    {
        Audio,
        Debug,
        Network,
        StateMachine
    }

    /// <summary>Files an action under a category in the (absent) PlayMaker editor; it has no effect at run time.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ActionCategoryAttribute : Attribute
    {
        public string Category { get; private set; }

        public ActionCategoryAttribute(string category)
        {
            Category = category;
        }

        public ActionCategoryAttribute(ActionCategory category)
        {
            Category = category.ToString();
        }
    }
}
