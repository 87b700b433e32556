using System.Collections.Generic;
using DBDef;
using Thea2.Common;
using Thea2.Server;
using Group = Thea2.Server.Group;

namespace GameScript
{
    /// <summary>
    /// The scripts of the ritual recipes (RitualRecipe.Script): RitualsTask.AdvanceWork calls one
    /// each time the ritual is completed, with the group doing it and the task.
    /// </summary>
    public class RitualScripts : ScriptBase
    {
        /// <summary>
        /// RITUAL_REC-SPIRITUAL_HEALING: every member of the group gets its spirit health back to
        /// its maximum.
        /// </summary>
        [Script(null)]
        public static void RITUAL_SpiritualHealing(Group group, RitualsTask task)
        {
            if (group == null || group.characters == null)
            {
                return;
            }
            foreach (EntityReference<Character> member in new List<EntityReference<Character>>(group.characters))
            {
                Character c = member.Get();
                if (c == null)
                {
                    continue;
                }
                c.attributes.SetBaseTo(TAG.HEALTH_SPIRIT, c.GetSpiritHealthMAX());
                c.attributes.SetDirty();
            }
        }
    }
}
