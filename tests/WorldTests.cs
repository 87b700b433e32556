using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrinoVio;
using PrinoVio.TerrainTypes;
using Thea2.Server;
using UnityEngine;
using Xunit;
using Biome = PrinoVio.Biome;

// Every player's machine grows the world from the seed the server sends, so one seed must give one
// world. Groups then move over it along paths the search finds, paying each hex's movement cost.
[Collection("Engine")]
public class WorldTests
{
    // One biome as World.CreateWorldSequence makes it: the theme's maps and database terrains, the
    // biome's height map from its seed, then its creation task (cells, terrain, rivers, mesh
    // heights, foreground) and its islands.
    [Fact]
    public void ABiomeGrownFromASeedHasTheSameCellsForTheSameSeed()
    {
        var problems = new List<string>();
        TestDataBase.Load(problems);
        try
        {
            World world = new GameObject("World").AddComponent<World>();
            world.material = new Material((Shader)null);
            world.worldSize = 21;
            EngineLoop.Tick(); // World.Start registers the instance

            var theme = new TerrainTheme
            {
                name = "Test",
                atlasWidthSize = 2,
                terrainInfoArray = new[]
                {
                    Terrain("SEA", TerrainInfo.Type.sea, TerrainInfo.Humidity.sea),
                    Terrain("GRASS", TerrainInfo.Type.normal, TerrainInfo.Humidity.med),
                    Terrain("HILLS", TerrainInfo.Type.hill, TerrainInfo.Humidity.med),
                    Terrain("MOUNTAINS", TerrainInfo.Type.mountain, TerrainInfo.Humidity.med),
                },
            };
            theme.BuildDictionary();
            theme.ProduceDataMaps();
            theme.AddTerrainSettings();
            problems.Clear(); // no atlases or data maps here: the theme warns and goes flat

            string first = GrowBiome(world, theme, 11);
            Assert.Equal(first, GrowBiome(world, theme, 11));
            Assert.NotEqual(first, GrowBiome(world, theme, 12));
            Assert.True(problems.Count == 0, string.Join("\n", problems));
        }
        finally
        {
            TestDataBase.Unload();
        }
    }

    // A player plans a move round the hexes other groups hold (FSMCoreGame.PlanMove), the group walks
    // it until its movement points do not pay the next hex (Group.TravelPath), and the move area
    // (FSMCoreGame.MoveMode) holds what the points reach without crossing the coast.
    [Fact]
    public void PathAvoidsHeldHexesAndTheGroupStopsWhereItsPointsRunOut()
    {
        EngineLoop.Reset();
        try
        {
            World world = new GameObject("World").AddComponent<World>();
            EngineLoop.Tick();

            // A column from a to b through a mountain (o), a cheap lane right of it, a hill lane
            // left of it, and the sea south of a.
            Vector3i a = new Vector3i(0, -2, 2), p1 = new Vector3i(0, -1, 1), o = new Vector3i(0, 0, 0);
            Vector3i p3 = new Vector3i(0, 1, -1), b = new Vector3i(0, 2, -2), sea = new Vector3i(0, -3, 3);
            Vector3i[] right = { new Vector3i(1, -2, 1), new Vector3i(1, -1, 0), new Vector3i(1, 0, -1), new Vector3i(1, 1, -2) };
            Vector3i[] left = { new Vector3i(-1, -1, 2), new Vector3i(-1, 0, 1), new Vector3i(-1, 1, 0), new Vector3i(-1, 2, -1) };
            foreach (Vector3i v in new[] { a, p1, p3, b }.Concat(right))
                world.hexes[v] = Cell(v, TerrainInfo.Type.normal, 1);
            foreach (Vector3i v in left)
                world.hexes[v] = Cell(v, TerrainInfo.Type.hill, 2);
            world.hexes[o] = Cell(o, TerrainInfo.Type.mountain, 5);
            world.hexes[sea] = Cell(sea, TerrainInfo.Type.sea, 1);

            // the cheapest path (5) goes round the mountain, although through it is shorter
            Assert.Equal(5, Cost(Searcher.FindPath(new SearcherData(a, b)), a, b));

            // with groups on the right lane: through the hill lane for 7, not the mountain for 8
            var held = new HashSet<Vector3i> { right[1], right[2] };
            List<Vector3i> path = Searcher.FindPath(new SearcherData(a, b) { invalidLocations = held });
            Assert.Equal(7, Cost(path, a, b));
            Assert.DoesNotContain(path, held.Contains);

            // no way onto the sea from land, nor to a hex off the map
            Assert.Null(Searcher.FindPath(new SearcherData(a, sea)));
            Assert.Null(Searcher.FindPath(new SearcherData(a, new Vector3i(5, 5, -10))));

            // 4 points pay 1 and 2, but not the next 2
            new GameInstance();
            var group = new Group { ownerID = -1, mp = new Thea2.Common.FInt(4), currentMp = new Thea2.Common.FInt(4) };
            group.SetPosition(a);
            group.TravelPath(path);
            Assert.Equal(path[2], group.position);
            Assert.Equal(1, group.currentMp.ToInt());

            var area = Searcher.FindArea(new SearcherData(a, 4));
            Assert.Equal(a, area[0]);
            Assert.Equal(
                new HashSet<Vector3i> { a, p1, p3, right[0], right[1], right[2], right[3], left[0], left[1] },
                new HashSet<Vector3i>(area));
            Assert.Equal(area.Count, area.Distinct().Count());
        }
        finally
        {
            GameInstance.Clear();
            EngineLoop.Reset();
        }
    }

    private static TerrainInfo Terrain(string id, TerrainInfo.Type type, TerrainInfo.Humidity humidity)
    {
        return new TerrainInfo { ID = id, type = type, humidity = humidity, meshDensity = 2 };
    }

    /// <summary>Grows one biome from the seed and lists its cells.</summary>
    private static string GrowBiome(World world, TerrainTheme theme, int seed)
    {
        Biome biome = Biome.CreateBiomeInitial(theme, new GameObject("Biome 0"), true, seed);
        var task = new TaskBiomeCreation { biome = biome, worldSize = world.worldSize };
        Assert.Same(biome, task.Execute());
        biome.DefineBiomeLands();

        Assert.NotEmpty(biome.islands);
        var cells = biome.biomeAreaCells.Values;
        Assert.Contains(cells, c => c.dataCellTerrainInfo.sea);
        Assert.All(cells.Where(c => !c.dataCellTerrainInfo.sea), c => Assert.True(c.MovementCost() > 0));

        var sb = new StringBuilder();
        foreach (DataCell c in cells.OrderBy(c => c.position.x).ThenBy(c => c.position.y))
        {
            sb.Append(c.position).Append(c.dataCellTerrainInfo.terrainInfo.ID)
              .Append(c.seaBorder ? " border " : " ").Append(c.center.IsRiver ? "river " : "")
              .Append(c.center.GetHeight().ToString("0.###")).Append('\n');
        }
        sb.Append("rivers ").Append(biome.rivers.Count).Append(" islands ").Append(biome.islands.Count);
        return sb.ToString();
    }

    private static DataCell Cell(Vector3i pos, TerrainInfo.Type type, int movementCost)
    {
        return new DataCell
        {
            position = pos,
            dataCellTerrainInfo = new DataCellTerrainInfo
            {
                terrainInfo = new TerrainInfo { type = type, terrainData = new DBDef.Terrain { movementCost = movementCost } },
            },
        };
    }

    /// <summary>What the move tooltip shows (TopLayer.PopulateTooltip), for a path from a to b.</summary>
    private static int Cost(List<Vector3i> path, Vector3i from, Vector3i to)
    {
        Assert.NotNull(path);
        Assert.Equal(from, path[0]);
        Assert.Equal(to, path[path.Count - 1]);
        int cost = 0;
        for (int i = 1; i < path.Count; i++)
        {
            int step = SearcherData.GetMovementCost(path[i - 1], path[i]);
            Assert.True(step > 0, "no step from " + path[i - 1] + " to " + path[i]);
            cost += step;
        }
        return cost;
    }
}
