/*
 * Tracks research artifacts: terrain artifacts tied to a biome and a terrain kind, and creature
 * artifacts tied to a subrace, each moving through the statuses None, Found and Researched.
 * InitializeTerrainArtifacts places hidden terrain artifacts as world resources and records their
 * positions. TerrainArtifactFound later turns one of those positions into a Found entry in the
 * shared artifacts list, so it needs InitializeTerrainArtifacts to have run first.
 * ArtifactResearched then promotes Found entries to Researched one at a time, and the query
 * methods read those statuses. The manager's two lists are ProtoBuf members and so carry this
 * state between saves.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using DBDef;
using Group = Thea2.Server.Group;
using TerrainTypes = PrinoVio.TerrainTypes;
using Thea2.Server;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoBuf.ProtoContract]
    public class ResearchArtifactsTerrain : ResearchArtifactsBase
    {
        /// <summary>
        /// MAX is not a terrain kind but the count of kinds, used as the loop bound when placing
        /// artifacts; GetDI returns null for it.
        /// </summary>
        public enum TerrainArtifacts { Mountains, Hills, Flats, Swamps, Deserts, Forests, MAX }

        [ProtoBuf.ProtoMember(1)]
        public DBReference<DBDef.Biome> biome;
        [ProtoBuf.ProtoMember(2)]
        public TerrainArtifacts type;

        /// <summary>
        /// Picks the description that matches the terrain kind from the referenced biome, so the
        /// same biome gives six different descriptions.
        /// </summary>
        public override DescriptionInfo GetDI()
        {
            switch (type)
            {
                case TerrainArtifacts.Deserts:
                    return biome.Get().aDesert;
                case TerrainArtifacts.Flats:
                    return biome.Get().aPlains;
                case TerrainArtifacts.Forests:
                    return biome.Get().aForest;
                case TerrainArtifacts.Hills:
                    return biome.Get().aHill;
                case TerrainArtifacts.Mountains:
                    return biome.Get().aMountain;
                case TerrainArtifacts.Swamps:
                    return biome.Get().aSwamp;
            }
            return null;
        }
    }

    [ProtoBuf.ProtoContract]
    public class ResearchArtifactsCreatures : ResearchArtifactsBase
    {
        [ProtoBuf.ProtoMember(1)]
        public DBReference<Subrace> subrace;

        public override DescriptionInfo GetDI()
        {
            return subrace.Get().descriptionInfo;
        }
    }

    [ProtoBuf.ProtoContract]
    public class ResearchArtifactsManager
    {
        /// <summary>
        /// Holds terrain and creature entries together; it stays null until the first write, and
        /// every reader treats null as empty.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public List<ResearchArtifactsBase> artifacts;
        /// <summary>
        /// Pairs of terrain kind and hex position for artifacts placed on the map but not yet
        /// found; entries leave this list when found.
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public List<Multitype<ResearchArtifactsTerrain.TerrainArtifacts, Vector3i>> terrainArtifacts;

        public ResearchArtifactsManager() { }

        /// <summary>
        /// Replaces any earlier list and, for each biome, tries to place one artifact of each of
        /// the six kinds, so a biome with all kinds present yields six entries and six new
        /// resources.
        /// </summary>
        public void InitializeTerrainArtifacts()
        {
            terrainArtifacts = new List<Multitype<ResearchArtifactsTerrain.TerrainArtifacts, Vector3i>>();
            foreach (PrinoVio.Biome b in World.worldBiomes)
            {
                List<DataCell> dc = b.GetBiomeLand();
                // The cells are shuffled at random, so the Find calls below pick a
                // different matching cell from game to game.
                dc.Shuffle();
                // Each kind takes the first matching cell of the shuffled list; cells that already
                // hold a resource are never chosen.
                for (int i = 0; i < (int)ResearchArtifactsTerrain.TerrainArtifacts.MAX; ++i)
                {
                    ResearchArtifactsTerrain.TerrainArtifacts at = (ResearchArtifactsTerrain.TerrainArtifacts)i;
                    DataCell foundHex = null;
                    switch (at)
                    {
                        case ResearchArtifactsTerrain.TerrainArtifacts.Mountains:
                            foundHex = dc.Find(o => { return o.resource == null && o.dataCellTerrainInfo.mountain; });
                            break;
                        case ResearchArtifactsTerrain.TerrainArtifacts.Hills:
                            // Hills exclude mountains so the two kinds don't share a cell; flats,
                            // swamps and deserts below cover only low, non-mountain cells and
                            // differ by humidity (medium, wet, dry).
                            foundHex = dc.Find(o => { return o.resource == null && o.dataCellTerrainInfo.hights && !o.dataCellTerrainInfo.mountain; });
                            break;
                        case ResearchArtifactsTerrain.TerrainArtifacts.Flats:
                            foundHex = dc.Find(o => { return o.resource == null && o.dataCellTerrainInfo.terrainInfo.humidity == TerrainTypes.TerrainInfo.Humidity.med && !o.dataCellTerrainInfo.hights && !o.dataCellTerrainInfo.mountain; });
                            break;
                        case ResearchArtifactsTerrain.TerrainArtifacts.Swamps:
                            foundHex = dc.Find(o => { return o.resource == null && o.dataCellTerrainInfo.terrainInfo.humidity == TerrainTypes.TerrainInfo.Humidity.wet && !o.dataCellTerrainInfo.hights && !o.dataCellTerrainInfo.mountain; });
                            break;
                        case ResearchArtifactsTerrain.TerrainArtifacts.Deserts:
                            foundHex = dc.Find(o => { return o.resource == null && o.dataCellTerrainInfo.terrainInfo.humidity == TerrainTypes.TerrainInfo.Humidity.dry && !o.dataCellTerrainInfo.hights && !o.dataCellTerrainInfo.mountain; });
                            break;
                        case ResearchArtifactsTerrain.TerrainArtifacts.Forests:
                            // Forests test only foliage density above 0.5, with no check on height
                            // or humidity.
                            foundHex = dc.Find(o => { return o.resource == null && o.dataCellTerrainInfo.foregroundDensity > 0.5f; });
                            break;
                    }

                    // A biome without a matching cell just gets fewer artifacts; the kind is
                    // logged and skipped.
                    if (foundHex == null)
                    {
                        Debug.Log("Missing terrain type " + at + " for biome " + b.source.dbName);
                        continue;
                    }

                    terrainArtifacts.Add(new Multitype<ResearchArtifactsTerrain.TerrainArtifacts, Vector3i>(at, foundHex.position));
                    GameInstance.Get().AddResource(foundHex.position, (DBDef.Resource)DBDef.RES.TERRAIN_ARTIFACT, true, true, true);
                }
            }
        }

        /// <summary>
        /// Takes the biome from the hex at pos rather than from the stored entry, so the record
        /// reflects the biome under that position.
        /// </summary>
        public void TerrainArtifactFound(Group g, Vector3i pos, ResearchArtifactsTerrain.TerrainArtifacts ta)
        {
            DataCell dc = World.GetHex(pos);

            ResearchArtifactsTerrain ra = new ResearchArtifactsTerrain();
            ra.biome = dc.biome.source;
            ra.type = ta;
            ra.status = ResearchArtifactsBase.Status.Found;
            if(artifacts == null)
            {
                artifacts = new List<ResearchArtifactsBase>();
            }
            artifacts.Add(ra);

            // Matches the stored entry by position only; the kind passed in is not compared.
            Multitype<ResearchArtifactsTerrain.TerrainArtifacts, Vector3i> t = terrainArtifacts.Find(o => { return o.t1 == pos; });
            terrainArtifacts.Remove(t);

            // Each call counts toward the Explorer achievement.
            AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.Explorer, -1);
        }

        /// <summary>
        /// Marks the first Found artifact of the requested family as Researched and reports whether
        /// one was changed. For example, with two Found terrain artifacts, the first two calls with
        /// terrain true return true and the third returns false.
        /// </summary>
        public bool ArtifactResearched(bool terrain)
        {
            if(artifacts == null)
            {
                return false;
            }

            foreach (ResearchArtifactsBase ra in artifacts)
            {
                if (ra.status == ResearchArtifactsBase.Status.Found)
                {
                    if (terrain && ra is ResearchArtifactsTerrain)
                    {
                        ra.status = ResearchArtifactsBase.Status.Researched;
                        return true;
                    }
                    else if (!terrain && ra is ResearchArtifactsCreatures)
                    {
                        ra.status = ResearchArtifactsBase.Status.Researched;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the same scan as ArtifactResearched but changes nothing, so it tells whether that
        /// call would succeed.
        /// </summary>
        public bool PossibleResearch(bool terrain)
        {
            if (artifacts == null)
            {
                return false;
            }

            foreach (ResearchArtifactsBase ra in artifacts)
            {
                if (ra.status == ResearchArtifactsBase.Status.Found)
                {
                    if (terrain && ra is ResearchArtifactsTerrain)
                    {
                        return true;
                    }
                    else if (!terrain && ra is ResearchArtifactsCreatures)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With an existing entry for the subrace, it returns that entry only when makeItFound is
        /// true and the status is None, moving it to Found; in every other case it returns null.
        /// Without an entry, makeItFound false adds a None entry and returns null, while true adds
        /// a Found entry and returns it. Either way, this method keeps at most one entry per
        /// subrace.
        /// </summary>
        public ResearchArtifactsBase TryToFindArtifact(Subrace c, bool makeItFound)
        {
            if(artifacts == null)
            {
                artifacts = new List<ResearchArtifactsBase>();
            }

            // The cast to object makes this a reference comparison with the given subrace.
            ResearchArtifactsBase ra = artifacts.Find(o => { return o is ResearchArtifactsCreatures && (object)(o as ResearchArtifactsCreatures).subrace.Get() == c; });
            if(ra != null)
            {
                if(makeItFound && ra.status == ResearchArtifactsBase.Status.None)
                {
                    ra.status = ResearchArtifactsBase.Status.Found;
                    return ra;
                }
                else
                {
                    return null;
                }
            }

            if (!makeItFound)
            {
                ra = new ResearchArtifactsCreatures();
                ra.status = ResearchArtifactsBase.Status.None;
                (ra as ResearchArtifactsCreatures).subrace = c;

                artifacts.Add(ra);

                return null;
            }

            ra = new ResearchArtifactsCreatures();
            ra.status = ResearchArtifactsBase.Status.Found;
            (ra as ResearchArtifactsCreatures).subrace = c;
            artifacts.Add(ra);

            return ra;
        }

        /// <summary>
        /// Returns true only when the subrace's entry exists and has reached Researched; Found
        /// alone is not enough.
        /// </summary>
        public bool IsSubraceResearched(Subrace c)
        {
            if (artifacts == null)
            {
                return false;
            }

            ResearchArtifactsBase ra = artifacts.Find(o => { return o is ResearchArtifactsCreatures && (object)(o as ResearchArtifactsCreatures).subrace.Get() == c; });
            if (ra != null && ra.status == ResearchArtifactsBase.Status.Researched)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts Researched terrain artifacts of one kind across all biomes, for example 2 when
        /// the mountains of two different biomes have been researched.
        /// </summary>
        public int GetTerrainResearchedByType(ResearchArtifactsTerrain.TerrainArtifacts t)
        {
            if (artifacts == null)
            {
                return 0;
            }

            int count = artifacts.FindAll(o => { return o is ResearchArtifactsTerrain && (o as ResearchArtifactsTerrain).type == t && (o as ResearchArtifactsTerrain).status == ResearchArtifactsBase.Status.Researched; }).Count;

            return count;
        }
    }
}
