/*
 * Builds a biome's data in nine ordered stages: hex cells from the occupancy map, a network of
 * centre and corner vertices, chunk grouping, per-cell terrain flags and mountain ranges, rivers,
 * triangulation, vertex heights, and finally scattered foliage with its mesh plans. Each stage
 * reads what earlier stages wrote into the shared biome object (cells, chunks, river candidates,
 * tree data), so the stages must run in the order Execute calls them. All randomness comes from
 * the biome's own random source. An exception stops the remaining stages and is logged with the
 * stage that was running, and the partly built biome is still returned.
 */
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using System.Linq;
using System;
using PrinoVio.Foliage;
using Tree = PrinoVio.Foliage.Tree;

namespace PrinoVio
{
public class TaskBiomeCreation : ITask
{
    /// <summary>
    /// Shared target of every stage; it must already hold the hex map, its offset, the random
    /// source and the non-null collections the stages add to.
    /// </summary>
    public Biome biome;
    /// <summary>
    /// Side length of the square hexMap, read as worldSize * worldSize entries row by row, and also
    /// passed to each cell when its terrain type is produced.
    /// </summary>
    public int worldSize;

    /// <summary>
    /// Set just before each stage runs, so after a failure it names the stage that threw.
    /// </summary>
    public Progress progress;
    public enum Progress
    {
      PlanHexes_1,
      SimpleVertexNetwork_2,
      LinkVerticesAndHexes_3,
      AdvanceHexData_4,
      ProduceRiverData_5,
      SubdivideAndTriangulate_6,
      ProduceTerrainHeight_7,
      InitializeForegorund_8,
      PlanBiomeForegroundMesh_9,
      MAX

    }

    /// <summary>
    /// Every exception is caught here, so a caller must not assume the returned biome is complete.
    /// </summary>
    public object Execute()
    {
        try
        {
            progress = Progress.PlanHexes_1;
            PlanHexes_1();
            progress = Progress.SimpleVertexNetwork_2;
            SimpleVertexNetwork_2();
            progress = Progress.LinkVerticesAndHexes_3;
            LinkVerticesAndHexes_3();
            progress = Progress.AdvanceHexData_4;
            AdvanceHexData_4();
            progress = Progress.ProduceRiverData_5;
            ProduceRiverData_5();
            progress = Progress.SubdivideAndTriangulate_6;
            SubdivideAndTriangulate_6();            
            progress = Progress.ProduceTerrainHeight_7;
            ProduceTerrainHeight_7();
            progress = Progress.InitializeForegorund_8;
            InitializeForegorund_8();
            progress = Progress.PlanBiomeForegroundMesh_9;
            PlanBiomeForegroundMesh_9();
        }
        catch (Exception e)
        {
            Debug.LogError("Issue at " + progress + ", " + e);
        }

        return biome;
    }

    public void PlanHexes_1()
    {
        for (int x = 0; x < worldSize; x++)
        {
            for (int y = 0; y < worldSize; y++)
            {
                // Any nonzero entry marks an occupied hex; index x + y * worldSize walks the map
                // row by row.
                if (biome.hexMap[x + y * worldSize] > 0)
                {
                    Vector3i position = new Vector3i(x + biome.hexMapOffset.x, y + biome.hexMapOffset.y, 0);
                    // Cube coordinates keep x + y + z = 0; for x = 2, y = 3 with offset (1, 1) the
                    // cell sits at (3, 4, -7).
                    position.z = (short)(-position.x - position.y);
                    DataCell cell = new DataCell();
                    cell.SetPosition(position);
                    cell.biome = biome;
                    biome.biomeAreaCells[position] = cell;                    
                }
            }
        }

    }


    public void SimpleVertexNetwork_2()
    {
        var biomeAreaCells = biome.biomeAreaCells;

        //link vertex between hexes
        foreach (var cell in biomeAreaCells)
        {
            // Every cell gets its own centre vertex, whose first parent is the cell itself.
            cell.Value.center = new DataVertex(cell.Value.worldSpace3DPosition);
            cell.Value.center.parentCells[0] = cell.Value;

            cell.Value.center.locationType = DataVertex.LocationType.Center;

            // Only neighbours present in the biome are linked; sides with no cell stay unlinked.
            for (int i = 0; i < 6; i++)
            {
                var neighbourPosition = cell.Key + HexNeighbors.neighbours[i];
                if (biomeAreaCells.ContainsKey(neighbourPosition))
                {
                    cell.Value.LinkWithCell(biomeAreaCells[neighbourPosition], i);
                }
            }
        }

        //complete the corner link
        foreach (var cell in biomeAreaCells)
        {
            for (int i = 0; i < 6; i++)
            {

                // A corner already set while handling a neighbour is shared rather than created
                // again.
                if (cell.Value.corners[i] != null)
                    continue;
                
                
                // Corner i lies between the cell and its neighbours in directions i and i + 1.
                var firstCell = cell.Key + HexNeighbors.neighbours[i];
                var secondCell = cell.Key + HexNeighbors.neighbours[(i + 1) % 6];

                // For directions 2 to 5 the corner is skipped when the listed neighbour exists, so
                // it is expected to come from that neighbour's own corner creation through the
                // AddCorner calls below.
                if (i == 2 && biomeAreaCells.ContainsKey(secondCell))
                    continue;
                if (i == 3 && biomeAreaCells.ContainsKey(secondCell))
                    continue;

                if (i == 4 && (biomeAreaCells.ContainsKey(secondCell) || biomeAreaCells.ContainsKey(firstCell)))
                    continue;
                if (i == 5 && (biomeAreaCells.ContainsKey(secondCell) || biomeAreaCells.ContainsKey(firstCell)))
                    continue;

                // The position comes from the three hex centres meeting there, even when those
                // neighbours are absent.
                Vector3 cornerPosition = DataCell.FindCorner(cell.Value.worldSpace3DPosition, HexCoordinates.HexToWorld3D(firstCell), HexCoordinates.HexToWorld3D(secondCell));

                DataVertex hexCorner1 = new DataVertex(cornerPosition);
                hexCorner1.locationType = DataVertex.LocationType.Corner;

                cell.Value.AddCorner(hexCorner1, i);

                // One corner vertex is shared by up to three cells: it is slot i + 2 of the first
                // neighbour and slot i + 4 of the second, so for i = 4 it lands in slots 0 and 2.
                if (biomeAreaCells.ContainsKey(firstCell))
                {
                    biomeAreaCells[firstCell].AddCorner(hexCorner1, (i + 2) % 6);
                }

                if (biomeAreaCells.ContainsKey(secondCell))
                {
                    biomeAreaCells[secondCell].AddCorner(hexCorner1, (i + 4) % 6);
                }
            }
        }
    }

    

    public void LinkVerticesAndHexes_3()
    {
        var biomeAreaCells = biome.biomeAreaCells;
        var chunks = biome.chunks;

        foreach (var cell in biomeAreaCells)
        {
            for (int i = 0; i < 6; i++)
            {
                // Each corner is linked to the previous one around the hex, so corner 0 pairs with
                // corner 5; this needs all six corners set by the previous stage.
                DataVertex vertex = cell.Value.corners[(i + 5) % 6];

                cell.Value.corners[i].SetNeighbourCorner(i, vertex);
                cell.Value.corners[i].SetCellNeighbor(cell.Value, i);
            }
        }


        foreach (var cell in biomeAreaCells)
        {
            // Chunks are created on first use, and each cell is added to one chunk.
            var output = DataChunk.GetChunkForCell(cell.Key);

            if (!chunks.ContainsKey(output))
            {
                var chunk = new DataChunk(output, biome);
                chunks [output] = chunk;
            }

            chunks [output].childCells.Add(cell.Value);
        }
    }


    public void AdvanceHexData_4()
    {
        var peinMap = biome.perlinMap;
        var random = biome.random;


        var biomeAreaCells = biome.biomeAreaCells;
        var chunks = biome.chunks;

        List<DataCell> riverStartOptions = biome.riverStartOptions;



        foreach (var chunk in chunks)
        {
            // Terrain types are produced for every cell first, since the next pass reads
            // neighbours' sea flags.
            foreach (var cell in chunk.Value.childCells)
            {
                cell.ProduceCellTypeData(peinMap, random, worldSize);
            }
        }

        foreach (var chunk in chunks)
        {
            foreach (var cell in chunk.Value.childCells)
            {
                // A cell is a sea border when any existing neighbour differs in its sea flag,
                // whether the cell is land or water.
                bool sea = cell.dataCellTerrainInfo.sea;
                foreach (var neighbour in cell.neighbours)
                {
                    if (neighbour != null)
                    {
                        var neightbourSea = neighbour.dataCellTerrainInfo.sea;

                        if (neightbourSea != sea)
                        {
                            cell.seaBorder = true;
                            break;
                        }
                    }
                }

                var mountain = cell.dataCellTerrainInfo.mountain;

                // Mountains not yet in a range are attached to one; cells already joined by an
                // earlier call are skipped.
                if (mountain && cell.mountainRangeNeighbours == null)
                {
                    BuildMountainRangeStartingAt(cell, random);
                }
            }
        }

        //to get the list of possible river start points
        foreach (var chunk in chunks)
        {
            // This is a separate pass because the deep-sea test reads neighbours' seaBorder, which
            // is only complete after the previous pass over all chunks.
            foreach (var cell in chunk.Value.childCells)
            {
                // Land cells away from any coast become river start candidates.
                if (!cell.dataCellTerrainInfo.sea && !cell.seaBorder)
                {
                    riverStartOptions.Add(cell);
                }


                // Sea cells off the coast and not marked hights get deepSeaBorder when any
                // neighbour is on the coast or has seabed data.
                if (cell.dataCellTerrainInfo.sea && !cell.seaBorder && !cell.dataCellTerrainInfo.hights)
                {
                    bool deepSeaBorder = false;
                    foreach (var neighbour in cell.neighbours)
                    {
                        if (neighbour != null)
                        {
                            if (neighbour.seaBorder || neighbour.dataCellTerrainInfo.seabed != null)
                            {
                                deepSeaBorder = true;
                                break;
                            }
                        }
                    }

                    cell.deepSeaBorder = deepSeaBorder;
                }
                
            }
        }


    }

    public void ProduceRiverData_5()
    {
        var random = biome.random;
        var riverStartOptions = biome.riverStartOptions;

        biome.rivers = new List<List<DataVertex>>();

        // Runs until enough rivers exist or no candidates remain; each round removes the
        // candidates near the chosen start.
        while (biome.maxRivers > 0 && riverStartOptions.Count > 0)
        {

            int clearRadius = 2;

            var i = random.GetInt(0, riverStartOptions.Count);

            // A successful river clears a radius of 4 hexes around its start and uses up one
            // river; a failed start clears only 2, so its nearby candidates are not retried at
            // once.
            if (RiverFactory.CreateRiver(random, biome, riverStartOptions[i]))
            {
                clearRadius = 4;
                biome.maxRivers--;
            }

            var start = riverStartOptions[i];
            riverStartOptions.RemoveAll(o => HexCoordinates.HexDistance(o.position, start.position) <= clearRadius);
        }
    }
    

    public void SubdivideAndTriangulate_6()
    {
        var chunks = biome.chunks;

        foreach (var chunk in chunks)
        {
            foreach (var cell in chunk.Value.childCells)
            {
                // All cells are subdivided before any chunk triangulates.
                cell.CalculateTriangulateDivision();
            }
        }

        foreach (KeyValuePair<Vector2i, DataChunk> chunk in chunks)
        {
            chunk.Value.Triangulate();
        }
    }

    public void ProduceTerrainHeight_7()
    {
        var heightTexture = World.GetInstance().riverHeightTexture;

        var chunks = biome.chunks;

        var rivers = biome.rivers;


        foreach (KeyValuePair<Vector2i, DataChunk> chunk in chunks)
        {
            // Vertex heights are set for every chunk before the river meshes are processed with
            // the world's river height texture.
            chunk.Value.SetVertexHeight();
        }

        RiverFactory.RiverMeshProcess(rivers, heightTexture);
    }


    public void InitializeForegorund_8()
    {
        // Rebuilt on each run; each entry holds position, tree definition and a flag that is false
        // for grass and true for foreground.
        biome.treeData = new List<Multitype<Vector3, Tree, bool>>();

        var total = biome.treeData;

        var chunks = biome.chunks;
        ForegroundDefinition fg =  World.GetInstance().foregroundDefinitions;
        var random = biome.random;
        foreach (var chunk in chunks.Values)
        {

            foreach(var cell in chunk.childCells)
            {

                biome.cellCount++;

                    // A negative index means the cell has no grass set.
                    if (cell.dataCellTerrainInfo.GetGrassIndex() >= 0)
                    {

                        //grass


                        var t = fg.foliageSet[cell.dataCellTerrainInfo.GetGrassIndex()];

                        var original = cell.center.GetBasePosition();


                        foreach (var tree in t.trees)
                        {
                            for (int i = 0; i < tree.count; i++)
                            {
                                // r sums two uniform values in 0 to 0.6, giving 0 to 1.2 with
                                // values near 0.6 most likely, so instances gather around that
                                // radius from the cell centre.
                                var r = random.GetFloat(0f, 0.6f) + random.GetFloat(0f, 0.6f);
                                var theta = random.GetFloat(0f, Mathf.PI * 2f);

                                Vector2 point =  new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * r;


                                var movedPosition = original + point;

                                // The planar offset's x and y become world x and z, and the height
                                // is sampled at that spot.
                                var position = new Vector3(movedPosition.x, 0f, movedPosition.y);

                                position.y = biome.CalculateHeightFromBiomePos(position);


                                Multitype<Vector3, Tree, bool> element = new Multitype<Vector3, Tree, bool>(
                                    position
                                    , tree
                                    , false
                                    );


                                total.Add(element);
                            }
                        }
                    }

                    if (cell.dataCellTerrainInfo.GetForegroundIndex() >= 0)
                    {
                        var t = fg.foliageSet[cell.dataCellTerrainInfo.GetForegroundIndex()];
                    


                    var original = cell.center.GetBasePosition();


                        foreach (var tree in t.trees)
                        {
                            for (int i = 0; i < tree.count; i++)
                            {
                                // Foreground instances are kept only with probability
                                // foregroundDensity; at 0.3 roughly three in ten are placed.
                                if(random.GetFloat(0f, 1f) > cell.dataCellTerrainInfo.foregroundDensity)
                                {
                                    continue;
                                }

                                var r = random.GetFloat(0f, 0.6f) + random.GetFloat(0f, 0.6f);
                                var theta = random.GetFloat(0f, Mathf.PI * 2f);

                                Vector2 point = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * r;

                                var movedPosition = original + point;

                                var position = new Vector3(movedPosition.x, 0f, movedPosition.y);

                                position.y = biome.CalculateHeightFromBiomePos(position);

                                Multitype<Vector3, Tree, bool> element = new Multitype<Vector3, Tree, bool>(
                                    position
                                    , tree
                                    , true
                                    );


                                total.Add(element);
                            }
                        }
                    }
                }
            }
    }

    public void PlanBiomeForegroundMesh_9()
    {
        var random = biome.random;
        // Turns the collected tree entries into mesh plans with the same random source.
        biome.foregroundMeshPlans = ForegroundFactory.ProduceForegroundMeshes(random, biome.treeData);
    }

    //To fill the plans
    public void BuildMountainRangeStartingAt(DataCell mountain, MHRandom random)
    {
        Vector3i startPosition;

        var biomeAreaCells = biome.biomeAreaCells;

        // Scanning starts at a random direction and wraps, so with line = 4 the order is 4, 5, 0,
        // 1, 2, 3.
        int line = random.GetInt(0, 6);
        int validLine = -1;
        for (int i = 0; i < 6; i++)
        {
            var lineIdx = (i + line) % 6;
            startPosition = HexNeighbors.neighbours[lineIdx] + mountain.position;

            DataCell neighbor;


            if (biomeAreaCells.TryGetValue(startPosition, out neighbor))
            {
                if (neighbor.dataCellTerrainInfo.mountain)
                {
                    // A neighbour already in a range takes this mountain in at once and the scan
                    // ends.
                    if (neighbor.mountainRangeNeighbours != null)
                    {
                        //we found a valid chain. Let it be the master chain
                        neighbor.ConnectIntoMountainRange (mountain);
                        return;
                    }
                    // Otherwise the last mountain neighbour found in scan order is remembered.
                    validLine = lineIdx;
                }
            }
        }

        // With no range nearby the mountain joins through that neighbour; with no mountain
        // neighbour at all, nothing is connected.
        if (validLine > -1)
        {
            startPosition = HexNeighbors.neighbours[validLine] + mountain.position;

            DataCell neighbor;
            if (biomeAreaCells.TryGetValue(startPosition, out neighbor))
            {
                if (neighbor.dataCellTerrainInfo.mountain)
                {
                    neighbor.ConnectIntoMountainRange(mountain);
                }
            }
        }
    }

}
}
