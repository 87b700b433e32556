/*
 * Keeps a game entity's tag-keyed attribute values: base values that callers add to or overwrite,
 * and final values that a function registered under the name "AttributesProcessing" derives from
 * them on demand. Each base change can mark the set dirty; GetFinalDictionary rebuilds the final
 * values when dirty or, for non-item owners, when the level time has moved since the last build.
 * The Contains family of queries reads final values, so each query may trigger a rebuild. With
 * baseOnlyMode set, dirtiness is never raised and final reads return the base dictionary itself.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using PrinoVio;
using Thea2.Common;
using UnityEngine;

namespace Thea2.Server {

    [ProtoContract]
    public class Attributes {
        // attributes set by character or item
        [ProtoMember(1)]
        public NetDictionary<DBReference<DBDef.Tag>, FInt> baseAttributes = new NetDictionary<DBReference<DBDef.Tag>, FInt>();

        // attributes may delay depending on baseAttributes and side atributes processing
        [ProtoMember(2)]
        public bool baseOnlyMode = false;

        /// <summary>
        /// Counter raised by every SetDirty outside base-only mode; Clone resets it to zero for the
        /// copy.
        /// </summary>
        [ProtoMember(3)]
        public int iteration;

        /// <summary>
        /// Owner reference used to bump a Character's iteration on base changes, to pass the
        /// Character to processing, and to choose the rebuild rule in GetFinalDictionary.
        /// </summary>
        [ProtoMember(4)]
        public EntityReference<EntityInstance> owner;

        /// <summary>
        /// Final values returned by GetFinalDictionary; nothing here fills them except
        /// ClampAndScaleHP's direct health writes.
        /// </summary>
        public NetDictionary<DBReference<DBDef.Tag>, FInt> finalAttributes = new NetDictionary<DBReference<DBDef.Tag>, FInt>();
        /// <summary>
        /// Starts true so the first final read triggers processing. Only ClearDirty sets it false.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Level time of the last processing run; a differing current time forces a rebuild for
        /// non-item owners.
        /// </summary>
        private float lastFinalCreationTime;
        /// <summary>
        /// Last non-null log returned by processing; ProduceAttributeChangeLog compares new logs
        /// against it element by element.
        /// </summary>
        public List<Multitype<long, DBDef.Tag, FInt, bool>> changesLog;

        // An owner-less set (a player's, the game's shared one) keeps an empty reference, whose
        // Get() gives null, as the owner.Get() calls below expect.
        public Attributes() {
            owner = new EntityReference<EntityInstance>();
        }

        public Attributes(EntityInstance owner) {
            // An owner whose conversion yields null falls back to an empty reference, so owner is
            // never null.
            this.owner = (EntityReference<EntityInstance>)owner ?? new EntityReference<EntityInstance>();
        }

        public void InitializeFrom(DBDef.CountedTag[] sourceTag) {
            if (sourceTag == null)
                return;
            foreach (var ct in sourceTag) {
                AddToBase(ct.tag, new FInt(ct.amount));
            }
        }

        public void InitializeFrom(DBDef.CountedTag[] sourceTag, DBDef.ETagType type) {
            if (sourceTag == null)
                return;
            foreach (var ct in sourceTag) {
                if (Array.IndexOf(ct.tag.tagTypes, type) > -1) {
                    AddToBase(ct.tag, new FInt(ct.amount));
                }
            }
        }

        public void InitializeFrom(DBDef.Tag[] sourceTag, DBDef.ETagType type, FInt count = new FInt()) {
            if (sourceTag == null)
                return;
            // The default argument has zero storage, so an omitted or zero count adds one of each
            // matching tag.
            if (count.storage == 0) {
                count = FInt.ONE;
            }

            foreach (var t in sourceTag) {
                if (Array.IndexOf(t.tagTypes, type) > -1) {
                    AddToBase(t, count);
                }
            }
        }

        public void InitializeFrom(DBDef.Tag[] sourceTag) {
            if (sourceTag == null)
                return;
            foreach (var t in sourceTag) {
                AddToBase(t, FInt.ONE);
            }
        }

        public AdventureEventDataChange AddToBase(DBDef.CountedTag ct, bool setDirty = true, bool returnChangeData = false) {
            return AddToBase(ct.tag, new FInt(ct.amount), setDirty, returnChangeData);
        }

        public AdventureEventDataChange AddToBase(DBDef.TAG t, FInt value, bool setDirty = true, bool returnChangeData = false) {
            DBDef.Tag _t = (DBDef.Tag)t;
            return AddToBase(_t, value, setDirty, returnChangeData);
        }

        public AdventureEventDataChange AddToBase(DBDef.Tag t, float value, bool setDirty = true, bool returnChangeData = false) {
            return AddToBase(t, new FInt(value), setDirty, returnChangeData);
        }

        public AdventureEventDataChange AddToBase(DBDef.Tag t, FInt value, bool setDirty = true, bool returnChangeData = false) {
            AdventureEventDataChange retVal = null;
            if(t == null) {
                return retVal;
            }
            // Adding zero is a no-op: no dirtiness, no iteration bump, null result.
            if (value == 0f) {
                return retVal;
            }

            FInt oldVal = FInt.ZERO;
            // The old final value must be read before the base changes; it is only needed when a
            // change record will be returned.
            if(t.visible && returnChangeData) {
                oldVal = GetFinal(t);
            }

            // Values accumulate, e.g. base 3 plus 2 gives 5; a result of zero stays stored as a
            // zero entry.
            if(baseAttributes.ContainsKey(t)) {
                baseAttributes[t] = baseAttributes[t] + value;
            } else {
                baseAttributes[t] = value;
            }

            // Dirtiness is forced here even when setDirty is false, so the GetFinal below rebuilds
            // and reports the new value.
            if (t.visible && returnChangeData) {
                SetDirty();
                FInt newVal = GetFinal(t);
                retVal = new AdventureEventDataChange();
                AdventureEventDataBlock eventData = new AdventureEventDataBlock();
                retVal.advChanges.Add(eventData);
                eventData.tagDBName = t.dbName;
                // Difference of final values, not of base values; e.g. final 5 before and 8 after
                // gives changeValue 3 and finalValue 8.
                eventData.changeValue = (newVal - oldVal);
                eventData.finalValue = newVal;
            }
            else if(setDirty) {
                SetDirty();
            }
            // The owning Character's iteration is bumped on every applied change, whatever
            // setDirty says.
            if(owner.Get() is Character) {
                (owner.Get() as Character).iteration++;
            }
            return retVal;
        }

        public AdventureEventDataChange SetBaseTo(DBDef.CountedTag ct, bool setDirty = true, bool returnChangeData = false) {
            return SetBaseTo(ct.tag, (FInt)ct.amount, setDirty, returnChangeData);
        }

        public AdventureEventDataChange SetBaseTo(DBDef.TAG t, float value, bool setDirty = true, bool returnChangeData = false) {
            return SetBaseTo(t, (FInt)value, setDirty, returnChangeData);
        }

        public AdventureEventDataChange SetBaseTo(DBDef.TAG t, FInt value, bool setDirty = true, bool returnChangeData = false) {
            DBDef.Tag _t = (DBDef.Tag)t;
            return SetBaseTo(_t, value, setDirty, returnChangeData);
        }

        public AdventureEventDataChange SetBaseTo(DBDef.Tag t, float value, bool setDirty = true, bool returnChangeData = false) {
            return SetBaseTo(t, (FInt)value, setDirty, returnChangeData);
        }

        public AdventureEventDataChange SetBaseTo(DBDef.Tag t, FInt value, bool setDirty = true, bool returnChangeData = false) {
            AdventureEventDataChange retVal = null;
            if(t == null) {
                return retVal;
            }
            FInt oldVal = GetBase(t);
            // Setting the current value again returns null without marking anything dirty.
            if(oldVal == value) {
                return retVal;
            }

            FInt oldFinalVal = FInt.ZERO;
            if (t.visible && returnChangeData) {
                oldFinalVal = GetFinal(t);
            }

            // Zero removes the entry instead of storing it, so an absent tag and a zero tag read
            // the same through GetBase.
            if (value == 0f && baseAttributes.ContainsKey(t)) {
                baseAttributes.Remove(t);
            } else if (value != 0f) {
                baseAttributes[t] = value;
            }
            if (t.visible && returnChangeData) {
                SetDirty();
                FInt newVal = GetFinal(t);
                retVal = new AdventureEventDataChange();
                AdventureEventDataBlock eventData = new AdventureEventDataBlock();
                retVal.advChanges.Add(eventData);
                eventData.tagDBName = t.dbName;
                eventData.changeValue = (newVal - oldFinalVal);
                eventData.finalValue = newVal;
            }
            else if(setDirty) {
                SetDirty();
            }
            if(owner.Get() is Character) {
                (owner.Get() as Character).iteration++;
            }
            return retVal;
        }

        public FInt GetBase(DBDef.TAG t) {
            DBDef.Tag _t = (DBDef.Tag)t;
            return GetBase(_t);
        }

        public FInt GetBase(DBDef.Tag t) {
            if(baseAttributes.ContainsKey(t)) {
                return baseAttributes[t];
            } 
            return FInt.ZERO;
        }

        /// <summary>
        /// Reads the cached final values without triggering processing; absent tags read as zero.
        /// </summary>
        FInt GetFinalIgnoreDirty(DBDef.TAG t) {
            if(finalAttributes.ContainsKey((DBDef.Tag)t)) {
                return finalAttributes[(DBDef.Tag)t];
            }
            return FInt.ZERO;
        }

        public FInt GetFinal(DBDef.TAG t) {
            DBDef.Tag _t = (DBDef.Tag)t;
            return GetFinal(_t);
        }

        public FInt GetFinal(DBDef.Tag t) {
            // Each call to GetFinalDictionary may run processing, and this method calls it twice.
            if(!GetFinalDictionary().ContainsKey(t)) {
                return FInt.ZERO;
            }
            return GetFinalDictionary()[t];
        }

        public void SetDirty() {
            // In base-only mode final reads return the base dictionary directly, so there is
            // nothing to invalidate.
            if(!baseOnlyMode) {
                iteration++;
                dirty = true;
            }
        }

        public void ClearDirty() {
            dirty = false;
        }

        public NetDictionary<DBReference<DBDef.Tag>, FInt> GetFinalDictionary(bool produceLog = false) {
            if (baseOnlyMode) {
                // Returns the live base dictionary, so writes through the result change base
                // values.
                return baseAttributes;
            }

            float updateTime = 0;
            // Non-item owners rebuild whenever the level time differs from the last build, so
            // repeated reads at one time reuse the result unless dirty is still set. Item owners
            // rebuild only when dirty or when the final set is empty.
            if (owner != null && !((owner.Get() as ItemBase != null))) {
                // allows to cause update once per frame, but not ask to to reevaluate many times per frame
                updateTime = Time.timeSinceLevelLoad;
                if (!dirty && lastFinalCreationTime != updateTime) {
                    dirty = true;
                }
            }else if(finalAttributes == null || finalAttributes.Count == 0) {
                dirty = true;
            }

            if (dirty) {
                // Processing receives the owner only when it is a Character; otherwise it gets
                // null.
                object res = Globals.CallFunction("AttributesProcessing", this, owner.Get() as Character, produceLog);
                if (res != null)
                    changesLog = res as List<Multitype<long, DBDef.Tag, FInt, bool>>;
                lastFinalCreationTime = updateTime;

                // After a rebuild the owning Character recomputes its max MP from the new values.
                if(owner.Get() is Character) {
                    (owner.Get() as Character).UpdateMaxMP();
                }
            }
            return finalAttributes;
        }

        public bool ProduceAttributeChangeLog() {
            if (baseOnlyMode) {
                return false;
            }

            // Runs processing with logging on, whether or not the set is dirty, and records the
            // time so the next final read at the same time skips a rebuild.
            object res = Globals.CallFunction("AttributesProcessing", this, owner.Get() as Character, true);
            List <Multitype<long, DBDef.Tag, FInt, bool>> newChangesLog = res as List<Multitype<long, DBDef.Tag, FInt, bool>>;
            lastFinalCreationTime = Time.timeSinceLevelLoad;

            // With the && binding first, this returns true when the stored log is null and differs
            // from the new one, when the new log is null, or when the counts differ; the loop then
            // compares entries field by field.
            if (changesLog != newChangesLog && changesLog == null || newChangesLog == null || changesLog.Count != newChangesLog.Count) {
                changesLog = newChangesLog;
                return true;
            }

            for(int i = 0; i < changesLog.Count; i++) {
                if (changesLog[i].t0 != newChangesLog[i].t0
                    || changesLog[i].t1 != newChangesLog[i].t1
                    || changesLog[i].t2 != newChangesLog[i].t2
                    || changesLog[i].t3 != newChangesLog[i].t3
                    ) {
                    changesLog = newChangesLog;
                    return true;
                }
            }
            return false;
        }

        public bool Contains(DBDef.TAG t) {
            DBDef.Tag _t = (DBDef.Tag)t;
            return Contains(_t, FInt.ONE);
        }

        /// <summary>
        /// A missing tag matches only a requested value of zero. A positive value is a minimum,
        /// e.g. final 3 satisfies 2; zero or negative is a maximum, e.g. final -2 satisfies -1.
        /// </summary>
        public bool Contains(DBDef.Tag tag, FInt value) {
            if(!GetFinalDictionary().ContainsKey(tag)) {
                return (value == 0);
            }
            if(value > 0) {
                return GetFinalDictionary()[tag] >= value;
            } else {
                return GetFinalDictionary()[tag] <= value;
            }
        }

        /// <summary>
        /// Negative final values count as contained, so this returns false for them.
        /// </summary>
        public bool DoesNotContains(DBDef.Tag tag) {
            // by default not containing attribute means it has 0 value
            if(!GetFinalDictionary().ContainsKey(tag) || GetFinalDictionary()[tag] == FInt.ZERO) {
                return true;
            }
            return false;
        }

        /////////////////////////////////////////////////////////////
        // check if attribute contains all specified attributes
        public bool ContainsAll(DBDef.Tag[] tags) {
            // Each tag must reach a final value of at least one; an empty array returns true.
            foreach (var t in tags) {
                if (!Contains(t, FInt.ONE)) {
                    return false;
                }
            }
            return true;
        }

        /////////////////////////////////////////////////////////////
        // check if attribute does not contain any of the back list attributes
        public bool ContainsNone(DBDef.Tag[] tags) {
            // An empty array returns true; a tag with a final value below one does not block the
            // result.
            foreach (var t in tags) {
                if (Contains(t, FInt.ONE)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty array returns false.
        /// </summary>
        public bool ContainsAny(DBDef.Tag[] tags) {
            foreach (var t in tags) {
                if (Contains(t, FInt.ONE)) {
                    return true;
                }
            }
            return false;
        }

        public Attributes Clone(EntityInstance newOwner) {
            Attributes newAttr = new Attributes(newOwner);
            newAttr.iteration = 0;
            // Copying the mode before SetDirty keeps a base-only copy at iteration zero.
            newAttr.baseOnlyMode = this.baseOnlyMode;
            newAttr.owner = newOwner;
            newAttr.SetDirty();
            // The copy gets its own dictionary built from the source entries; final values are not
            // copied and are rebuilt on first read because dirty starts true.
            newAttr.baseAttributes = new NetDictionary<DBReference<DBDef.Tag>, FInt>(baseAttributes);
            return newAttr;
        }

        /// <summary>
        /// Compares base values only: same count and, for each key, an equal value in the other
        /// set.
        /// </summary>
        public bool IsEqualBase(Attributes attributes) {
            if(baseAttributes.Count != attributes.baseAttributes.Count) {
                return false;
            }
            foreach(var t in baseAttributes) {
                if(!attributes.baseAttributes.ContainsKey(t.Key) || attributes.baseAttributes[t.Key] != t.Value) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When a Character's max health changes, current health keeps its proportion. E.g.
        /// physical health 30 with old max 60 and new max 80 gives 0.5 times 80, so 40. Max values
        /// are read from finalAttributes directly, so a build must have run first.
        /// </summary>
        public void ClampAndScaleHP() {
            if(!(owner.Get() is Character)) {
                return;
            }
            Character ownerC = owner.Get() as Character;
            FInt newMaxPHP = finalAttributes[(DBDef.Tag)DBDef.TAG.MAX_HEALTH_PHYSICAL];
            FInt newMaxMHP = finalAttributes[(DBDef.Tag)DBDef.TAG.MAX_HEALTH_MENTAL];
            FInt newMaxSHP = finalAttributes[(DBDef.Tag)DBDef.TAG.MAX_HEALTH_SPIRIT];
            if (ownerC.maxPHP.ToInt() != newMaxPHP.ToInt()) {
                FInt php = GetBase((DBDef.Tag)DBDef.TAG.HEALTH_PHYSICAL);
                float newHpPerc = (float)php.ToInt() / (float)ownerC.maxPHP.ToInt();
                int finalPHP = Mathf.RoundToInt(newMaxPHP.ToInt() * newHpPerc);
                // Dirtiness is not raised, and the final entry is patched next, so the scaled
                // value is visible without another processing run.
                SetBaseTo((DBDef.Tag)DBDef.TAG.HEALTH_PHYSICAL, new FInt(finalPHP), false, false);
                finalAttributes[(DBDef.Tag)DBDef.TAG.HEALTH_PHYSICAL] = new FInt(finalPHP);
            }

            if (ownerC.maxMHP.ToInt() != newMaxMHP.ToInt()) {
                FInt mhp = GetBase((DBDef.Tag)DBDef.TAG.HEALTH_MENTAL);
                float newHpPerc = (float)mhp.ToInt() / (float)ownerC.maxMHP.ToInt();
                int finalMHP = Mathf.RoundToInt(newMaxMHP.ToInt() * newHpPerc);
                SetBaseTo((DBDef.Tag)DBDef.TAG.HEALTH_MENTAL, new FInt(finalMHP), false, false);
                finalAttributes[(DBDef.Tag)DBDef.TAG.HEALTH_MENTAL] = new FInt(finalMHP);
            }

            if (ownerC.maxSHP.ToInt() != newMaxSHP.ToInt()) {
                FInt shp = GetBase((DBDef.Tag)DBDef.TAG.HEALTH_SPIRIT);
                float newHpPerc = (float)shp.ToInt() / (float)ownerC.maxSHP.ToInt();
                int finalSHP = Mathf.RoundToInt(newMaxSHP.ToInt() * newHpPerc);
                SetBaseTo((DBDef.Tag)DBDef.TAG.HEALTH_SPIRIT, new FInt(finalSHP), false, false);
                finalAttributes[(DBDef.Tag)DBDef.TAG.HEALTH_SPIRIT] = new FInt(finalSHP);
            }
            // The new maxima are stored after every branch, so the next call compares against
            // them.
            ownerC.maxPHP = newMaxPHP;
            ownerC.maxMHP = newMaxMHP;
            ownerC.maxSHP = newMaxSHP;
        }
    } }
