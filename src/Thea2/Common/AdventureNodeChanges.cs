/*
 * Collects the changes an adventure event makes and folds each new change into an earlier matching
 * one instead of keeping duplicates. AddChange merges a change for an already known instance and
 * player into that record. Otherwise it pools non-character items that look alike, and if neither
 * applies it appends the change.
 */
using System.Collections.Generic;

namespace Thea2.Common
{
    [ProtoBuf.ProtoContract]

    
    public class AdventureNodeChanges
    {
        [ProtoBuf.ProtoMember(1)]
        public int nodeIndex = 0;
        [ProtoBuf.ProtoMember(2)]
        public List<AdventureEventDataChange> changes;

        public AdventureNodeChanges() { }

        public void AddChange(AdventureEventDataChange c)
        {
            if (changes == null) changes = new List<AdventureEventDataChange>();

            // A zero instanceID is only logged; the change still goes through the matching below.
            if (c.instanceID == 0) 
                UnityEngine.Debug.LogError("[ERROR]collected data is reffering NULL object. Change need to collect information of the source. Eg: change.GatherReferenceInfo(entity);");


            var isd = changes.Find(o => o.instanceID == c.instanceID && o.playerID == c.playerID);

            if (isd != null)
            {
                for (int i = 0; i < c.advChanges.Count; i++)
                {
                    bool ok = false;
                    for (int j = 0; j < isd.advChanges.Count; j++)
                    {
                        // Entries merge only when they have the same tag and the same sign.
                        // Existing +2 and incoming +3 give +5, while incoming -1 or 0 against +2
                        // gives a product of at most zero and is appended as its own entry.
                        if (c.advChanges[i].tagDBName == isd.advChanges[j].tagDBName
                            && c.advChanges[i].changeValue * isd.advChanges[j].changeValue > 0)
                        {
                            isd.advChanges[j].changeValue += c.advChanges[i].changeValue;
                            isd.advChanges[j].finalValue += c.advChanges[i].finalValue; ;
                            ok = true;
                        }
                    }
                    if (ok == false)
                    {
                        isd.advChanges.Add(c.advChanges[i]);
                    }
                }

                isd.count += c.count;

                return;
            }

            // A non-character change with no source match is pooled by graphic and similar item
            // data: only the count is added and the incoming object is dropped.
            if (c.character == false)
            {

                //GENERIC SCAN FOR AN ITEM
                var g = changes.Find(o => o.graphic == c.graphic && o.ciData.Similar(c.ciData));

                if (g != null)
                {
                    g.count += c.count;
                    return;
                }
            }

            changes.Add(c);

        }
    }
}
