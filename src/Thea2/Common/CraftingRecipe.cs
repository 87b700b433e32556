/*
 * Wraps a database recipe definition as a serializable per-game record of which ingredient options
 * are revealed. Only the definition's name is persisted; the definition itself is looked up again
 * by name on first use and cached. Each recipe has two material rows: a per-row offset sets where
 * the revealed window starts, and the unlock level sets how many options it holds.
 * GetUnlockMaterial reads that window to list options, and CanCraftRecipe reads it to test an
 * inventory. Type checks such as IsBuildingRecipe query the resolved definition, while the
 * resource flag is captured once at creation.
 */
using System;
using System.Collections.Generic;

using PrinoVio;
using DBDef;
using Thea2.Common;

using ProtoBuf;

namespace Thea2.Common
{
    [ProtoContract]
    public class CraftingRecipe : ICraftingRecipeBase
    {
        /// <summary>
        /// Start index of the revealed window in material row 0; row 1 uses material2Offset the
        /// same way, and readers wrap both with modulo the row length.
        /// </summary>
        [ProtoMember(1)]
        public byte material1Offset = 0;
        [ProtoMember(2)]
        public byte material2Offset = 0;
        /// <summary>
        /// Number of options revealed per row, capped by each row's own length when read; below 1
        /// the material lists come back null.
        /// </summary>
        [ProtoMember(3)]
        public byte materialUnlockLevel = 0;
        [ProtoMember(5)]
        public int essenceBoostUnlocked = 0;
        [ProtoMember(6)]
        public string recipeSource;
        [ProtoMember(7)]
        public bool isResourceRecipe = false;
        [ProtoMember(8)]
        public int stars = 0;

        // Not in proto; non-persistent
        DBClass source = null;

        public CraftingRecipe()
        {

        }

        /// <summary>
        /// Creates a record with nothing unlocked for the named definition. Rows 0 and 1 of the
        /// recipe base are indexed without checks, so both must exist.
        /// </summary>
        public static CraftingRecipe FactoryFrom(DBClass ir)
        {
            CraftingRecipe cr = new CraftingRecipe();
            cr.recipeSource = ir.dbName;
            cr.source = ir;

            DBDef.RecipeBase rspace = cr.GetRecipeBase();
            cr.materialUnlockLevel = 0;
            cr.essenceBoostUnlocked = 0;

            // Derive a reproduceable offset from this dbName only; not from the GameDB itself.
            MHRandom mhr = new MHRandom(World.gameSeed+ir.dbName.GetHashCode());

            // The draw order is part of the result: row 0 takes the first value from the seeded
            // generator and row 1 the second, each bounded by its own row's length.
            cr.material1Offset = (byte)mhr.GetInt(0, rspace.materialRows[0].materials.Length);
            cr.material2Offset = (byte)mhr.GetInt(0, rspace.materialRows[1].materials.Length);


            // Cached and serialized, so IsResourceRecipe answers without resolving the definition.
            cr.isResourceRecipe = cr.GetSource() is ResourceRecipe;

            return cr;
        }

        /// <summary>
        /// Variant with every option revealed: UnlockAll sets the level to the longer row's length,
        /// and both windows start at index 0.
        /// </summary>
        public static CraftingRecipe FactoryFullFrom(DBDef.DBClass ir)
        {
            CraftingRecipe cr = new CraftingRecipe();
            cr.recipeSource = ir.dbName;
            cr.source = ir;

            DBDef.RecipeBase rspace = cr.GetRecipeBase();
            cr.UnlockAll();
            cr.essenceBoostUnlocked = 0;
            cr.material1Offset = 0;
            cr.material2Offset = 0;


            cr.isResourceRecipe = cr.GetSource() is ResourceRecipe;

            return cr;
        }

        public int UnlockLevel()
        {
            return materialUnlockLevel;
        }
        public void SetUnlockLevel(int i){
            materialUnlockLevel = (byte)i;
        }
        public void UnlockAll(){
            DBDef.RecipeBase rspace = GetRecipeBase();
            // Taking the larger length reveals both rows fully, because readers cap the level by
            // each row's own length; rows of 4 and 6 give level 6, so row 0 shows 4 options and
            // row 1 shows 6.
            materialUnlockLevel = (byte)UnityEngine.Mathf.Max(rspace.materialRows[0].materials.Length, rspace.materialRows[1].materials.Length);
        }

        /// <summary>
        /// Returns the same revealed options as GetUnlockMaterial, but in the row's array order
        /// instead of starting from the offset. The window is start to start+count taken modulo the
        /// row length; when it wraps, fin is below start and both tails are kept. With 5 options,
        /// offset 3 and level 3, fin is 1, so indices 0, 3 and 4 are returned. When count equals
        /// the row length, fin equals start and the else branch keeps every index.
        /// </summary>
        public List<DBDef.CountedResource> GetUnlockMaterialSorted(int index, bool forceMax = false)
        {
            DBDef.RecipeBase rspace = (GetRecipeBase() as DBDef.RecipeBase);
            DBDef.CountedResource[] mt = rspace.materialRows[index].materials;
            if(UnlockLevel() < 1)
            {
                return null;
            }
            List<DBDef.CountedResource> ret = new List<DBDef.CountedResource>();

            int count = 0;
            if (forceMax)
                count = mt.Length;
            else
                count = UnityEngine.Mathf.Min(UnlockLevel(), mt.Length);
            int start = (index == 0 ? material1Offset : material2Offset);
            int fin = (start + count) % mt.Length;
            for (int i = 0; i < mt.Length; i++) {
                if (start < fin) {
                    if (i >= start && i < fin)
                        ret.Add(mt[i]);
                } else {
                    if (i >= start || i < fin)
                        ret.Add(mt[i]);
                }
            }

            return ret;
        }

        /// <summary>
        /// Lists the revealed options of the given row in rotation order from the offset, wrapping
        /// with modulo: 5 options, offset 3 and level 3 yield indices 3, 4, 0. forceMax returns the
        /// whole row rotated. Returns null when nothing is unlocked.
        /// </summary>
        public List<DBDef.CountedResource> GetUnlockMaterial(int index, bool forceMax = false)
        {
            DBDef.RecipeBase rspace = (GetRecipeBase() as DBDef.RecipeBase);
            DBDef.CountedResource[] mt = rspace.materialRows[index].materials;
            if(UnlockLevel() < 1)
            {
                return null;
            }
            List<DBDef.CountedResource> ret = new List<DBDef.CountedResource>();

            int count = 0;
            if (forceMax)
                count = mt.Length;
            else
                count = UnityEngine.Mathf.Min(UnlockLevel(), mt.Length);
            for (int i = 0; i < count; i++) {
                int ii = i + (index == 0 ? material1Offset : material2Offset);
                ret.Add(mt[ii % mt.Length]);
            }

            return ret;
        }


        /// <summary>
        /// Reads a public field named recipeBase by reflection, so every definition type used as a
        /// source must declare one with that exact name.
        /// </summary>
        public DBDef.RecipeBase GetRecipeBase()
        {
            System.Reflection.FieldInfo f = GetSource().GetType().GetField("recipeBase");
            DBDef.RecipeBase rspace = (f.GetValue(GetSource()) as DBDef.RecipeBase);
            return rspace;
        }

        /// <summary>
        /// Resource recipes take their text from the produced resource; every other source uses the
        /// description on its recipe base.
        /// </summary>
        public DescriptionInfo GetDescriptionInfo()
        {
            if (GetSource() is DBDef.ResourceRecipe)
            {
                DBDef.ResourceRecipe res = GetSource() as DBDef.ResourceRecipe;
                if (res != null)
                    return res.resourceName.descriptionInfo;
            } else
            {
                System.Reflection.FieldInfo f = GetSource().GetType().GetField("recipeBase");
                DBDef.RecipeBase rspace = (f.GetValue(GetSource()) as DBDef.RecipeBase);
                return rspace.descriptionInfo;
            }


            return null;
        }

        /// <summary>
        /// Lazy lookup by the stored name. After deserialization the field is null, so the first
        /// call resolves it from the database and later calls reuse it.
        /// </summary>
        public DBClass GetSource()
        {
            if (source == null) {
                source = Globals.GetInstanceFromDB(recipeSource);
            }
            return source;
        }

        public T GetSourceAsRecipe<T>() where T: DBClass
        {
            return (GetSource() as T);
        }

        public bool IsResourceRecipe()
        {
            return isResourceRecipe;
        }

        public bool IsCraftingRecipe()
        {
            return GetSource() is DBDef.ItemRecipe || GetSource() is DBDef.BuildingRecipe;
        }

        public bool IsBuildingRecipe()
        {
            return GetSource() is DBDef.BuildingRecipe;
        }

        public bool IsRitualRecipe()
        {
            return GetSource() is DBDef.RitualRecipe;
        }

        public bool IsEquipmentRecipe() {
            // An item counts as equipment when its first inventory slot is not None; IsOtherRecipe
            // covers the remaining non-resource items.
            return GetSource() is DBDef.ItemRecipe && (GetSource() as DBDef.ItemRecipe).inventorySlot[0] != DBDef.EInventorySlot.None;
        }

        public bool IsOtherRecipe() {
            return (!isResourceRecipe && GetSource() is DBDef.ItemRecipe && (GetSource() as DBDef.ItemRecipe).inventorySlot[0] == DBDef.EInventorySlot.None);
        }

        /// <summary>
        /// Number of results per craft: item recipes use their itemsAmount and building recipes
        /// give 1. Resource recipes and any other source fall through to 0.
        /// </summary>
        public int CraftingCount()
        {
            if(GetSource() is DBDef.ItemRecipe)
            {
                return (GetSource() as DBDef.ItemRecipe).itemsAmount;
            } else if(GetSource() is DBDef.ResourceRecipe)
            {
            } else if(GetSource() is DBDef.BuildingRecipe)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// True when the supplied resources cover one revealed option from each row. An entry
        /// matches an option if its resource is the option's resource or one of its children and it
        /// has at least the required count. If one entry serves both rows, row 0's cost is
        /// subtracted first: an entry of 5 against costs of 3 and 3 leaves 2, so that pairing
        /// fails. Null resources, or nothing unlocked, yield false.
        /// </summary>
        public bool CanCraftRecipe(List<DBDef.CountedResource> resources)
        {
            if (resources == null)
                return false;

            List<DBDef.CountedResource> m1 = GetUnlockMaterial(0);
            List<DBDef.CountedResource> m2 = GetUnlockMaterial(1);
            if (m1 == null || m2 == null)
                return false;

            foreach (DBDef.CountedResource cr0 in m1) {
                HashSet<DBDef.Resource> r0_child = DBTypeUtils<DBDef.Resource>.GetChildrenWithSelf(cr0.resourceName);
                foreach(DBDef.CountedResource cr in resources) {
                    if (r0_child.Contains(cr.resourceName) && cr0.resourceCount <= cr.resourceCount) {
                        foreach (DBDef.CountedResource cr1 in m2) {
                            HashSet<DBDef.Resource> r1_child = DBTypeUtils<DBDef.Resource>.GetChildrenWithSelf(cr1.resourceName);
                            foreach(DBDef.CountedResource cr2 in resources) {
                                int count = (cr == cr2 ? cr2.resourceCount - cr0.resourceCount : cr2.resourceCount);
                                if(r1_child.Contains(cr2.resourceName) && cr1.resourceCount <= count) {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
