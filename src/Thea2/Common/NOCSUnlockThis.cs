/*
 * Spends a player's unlock points on one DB entry: a resource, an item tech or a building tech.
 * Each branch checks that points cover the cost and skips entries already unlocked. It then adds
 * any recipes the entry grants and deducts the cost. Finally the sender gets the current points
 * and unlock names. A missing player and an already-owned tech return early with no reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSUnlockThis : NOrder
    {
        [ProtoMember(1)]
        public string dbName;

        public NOCSUnlockThis()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            SPlayer p = GameInstance.Get().GetPlayer(source.sender);
            if (p == null)
            {
                Debug.LogError("[ERROR]Player not found!");
                return;
            }
            // Names that resolve to none of the three types change nothing but still get the
            // reply.
            object instance = Globals.GetInstanceFromDB(dbName);
            if (instance is DBDef.Resource)
            {
                //Unlock new resource
                DBDef.Resource resource = instance as DBDef.Resource;
                // Cost is checked before the duplicate check; an owned resource costs nothing.
                // Example: 5 points and a cost of 3 unlock the resource and leave 2.
                if (p.unlockPoints >= resource.researchCost)
                {
                    if (p.unlockedResources == null || !p.unlockedResources.Contains(resource.dbName))
                    {
                        if (p.unlockedResources == null)
                        {
                            p.unlockedResources = new List<string>();
                        }
                        p.unlockedResources.Add(resource.dbName);
                        p.unlockPoints -= resource.researchCost;

                        // Add recipes just unlocked
                        List<DBDef.ResourceRecipe> recipesToAdd = Globals.GetTypeFromDB<DBDef.ResourceRecipe>();
                        // Scans every ResourceRecipe in the DB and keeps those whose resourceName
                        // is this resource.
                        foreach (DBDef.ResourceRecipe r in recipesToAdd)
                        {
                            if (resource != r.resourceName)
                            {
                                continue;
                            }
                            if (r.resourceName != null && p.unlockedResources.Contains(r.resourceName.dbName))
                            {
                                CraftingRecipe newRecipe = CraftingRecipe.FactoryFullFrom(r);
                                if (p.unlockedRecipes == null)
                                {
                                    p.unlockedRecipes = new List<CraftingRecipe>();
                                }
                                p.unlockedRecipes.Add(newRecipe);
                            }
                        }
                        //Collect new resource for player
                        p.SanitizeAllGroups();

                        //Give resource to the group with the chosen character, if it exists
                        DBDef.Tag t = (DBDef.Tag)(Enum)DBDef.TAG.CHOSEN;
                        // Only the player's own groups are searched. The first group holding a
                        // character whose attributes contain the CHOSEN tag with FInt.ONE receives
                        // the resource.
                        List<Group> playerGroups = GameInstance.Get().GetPlayerGroups().FindAll(o => o.ownerID == p.ID);
                        Group gr = playerGroups.Find(o => o.characters != null && o.characters.Find(k => k.Get().attributes.Contains(t, FInt.ONE)) != null);

                        // Without such a group no resource is given, but the unlock and the spent
                        // points still stand.
                        if (gr != null)
                        {
                            ItemResource res = ItemBase.SpawnItemForResource(resource, true);
                            if (res != null)
                            {
                                // Ten units are added, then that group's details are resent.
                                gr.AddItem(res, 10, true);
                                NOCSRequestGroupDetails.ServerSelfRequestOneGroup(gr.ID, true);
                            }
                        }
                        AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Gatherer, p.ID);
                    }
                }
            }
            else if (instance is DBDef.ItemTech)
            {
                //Upgrade item tech
                DBDef.ItemTech tech = instance as DBDef.ItemTech;
                // Both lists are created before the duplicate check, so even an early return
                // leaves them non-null.
                if (p.unlockPoints >= tech.upgradeCost)
                {
                    if (p.unlockedTechs == null)
                    {
                        p.unlockedTechs = new List<string>();
                    }
                    if (p.unlockedRecipes == null)
                    {
                        p.unlockedRecipes = new List<CraftingRecipe>();
                    }
                    if (p.unlockedTechs.Contains(tech.dbName))
                    {
                        // Returns before the cost is deducted and before any NOUnlocks reply is
                        // sent.
                        return;
                    }
                    p.unlockedTechs.Add(tech.dbName);

                    // Unlock new recipes
                    if (tech.unlockRecipes != null)
                    {
                        foreach (DBDef.UnlockRecipe unlockRecipe in tech.unlockRecipes)
                        {
                            // Recipes already present stay as they are; new ones start at unlock
                            // level 2.
                            CraftingRecipe recipe = p.unlockedRecipes.Find(o => o.recipeSource == unlockRecipe.itemRecipe.dbName);
                            if (recipe == null)
                            {
                                recipe = CraftingRecipe.FactoryFrom(unlockRecipe.itemRecipe);
                                recipe.SetUnlockLevel(2);
                                p.unlockedRecipes.Add(recipe);
                            }
                        }
                    }

                    // Update recipes
                    if (tech.upgradeRecipes != null)
                    {
                        foreach (DBDef.UpgradeRecipe upgradeRecipe in tech.upgradeRecipes)
                        {
                            // An upgrade needs its recipe to exist already. A missing one is
                            // logged and skipped, but the tech stays unlocked and its cost is
                            // still paid.
                            CraftingRecipe recipe = p.unlockedRecipes.Find(o => o.recipeSource == upgradeRecipe.itemRecipe.dbName);
                            if (recipe == null)
                            {
                                Debug.LogError("[ERROR]no recipe to upgrade! " + upgradeRecipe.itemRecipe.dbName);
                            }
                            else
                            {
                                // Raises the unlock level one step per additionalPrimeRes: level 2
                                // with additionalPrimeRes 2 becomes 4. Each upgrade also adds the
                                // essence bonus and one star.
                                for (int i = 0; i < upgradeRecipe.additionalPrimeRes; i++)
                                {
                                    recipe.SetUnlockLevel(recipe.UnlockLevel() + 1);
                                }
                                recipe.essenceBoostUnlocked += upgradeRecipe.essenceBonus;
                                recipe.stars += 1;
                            }
                        }
                    }

                    // Deducted only after all recipe changes.
                    p.unlockPoints -= tech.upgradeCost;
                    AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Craftsman, p.ID);
                }
            }
            else if (instance is DBDef.BuildingTech)
            {
                //Upgrade building tech
                DBDef.BuildingTech tech = instance as DBDef.BuildingTech;
                // Works like the item tech branch, but there is no upgrade step and no achievement
                // check.
                if (p.unlockPoints >= tech.upgradeCost)
                {
                    if (p.unlockedTechs == null)
                    {
                        p.unlockedTechs = new List<string>();
                    }
                    if (p.unlockedRecipes == null)
                    {
                        p.unlockedRecipes = new List<CraftingRecipe>();
                    }
                    if (p.unlockedTechs.Contains(tech.dbName))
                    {
                        return;
                    }
                    p.unlockedTechs.Add(tech.dbName);

                    // Unlock new recipes
                    if (tech.unlockRecipes != null)
                    {
                        foreach (DBDef.UnlockRecipe unlockRecipe in tech.unlockRecipes)
                        {
                            CraftingRecipe recipe;
                            // One entry may carry both a building recipe and a ritual recipe; each
                            // is added with everything unlocked if not already present.
                            if (unlockRecipe.buildingRecipe != null)
                            {
                                recipe = p.unlockedRecipes.Find(o => o.recipeSource == unlockRecipe.buildingRecipe.dbName);
                                if (recipe == null)
                                {
                                    recipe = CraftingRecipe.FactoryFrom(unlockRecipe.buildingRecipe);
                                    recipe.UnlockAll();
                                    p.unlockedRecipes.Add(recipe);
                                }
                            }
                            if (unlockRecipe.ritualRecipe != null)
                            {
                                recipe = p.unlockedRecipes.Find(o => o.recipeSource == unlockRecipe.ritualRecipe.dbName);
                                if (recipe == null)
                                {
                                    recipe = CraftingRecipe.FactoryFrom(unlockRecipe.ritualRecipe);
                                    recipe.UnlockAll();
                                    p.unlockedRecipes.Add(recipe);
                                }
                            }
                        }
                    }

                    p.unlockPoints -= tech.upgradeCost;
                }
            }

            // The unlock list is a new copy of the resource names followed by the tech names, so
            // appending techs leaves p.unlockedResources untouched. Example: resources [A] and
            // techs [T] give [A, T].
            NOUnlocks u = new NOUnlocks();
            u.unlockPoints = p.unlockPoints;
            u.unlocks = p.unlockedResources != null ? new List<string>(p.unlockedResources) : new List<string>();
            if (p.unlockedTechs != null)
            {
                u.unlocks.AddRange(p.unlockedTechs);
            }
            PhotonManager.SendToPlayer(u, source.sender, PhotonManager.EPhotonMessageID.ServerAnswer);
        }
    }
}
