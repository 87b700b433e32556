using System.Collections.Generic;
using JalveRa;
using PrinoVio;
using PrinoVio.TerrainTypes;
using Thea2.Common;
using Thea2.Server;
using Unity.Collections;
using UnityEngine;
using Xunit;

// FInt carries every value client and server must agree on; the hex helpers carry sight and
// movement on the world map. Each test drives them through the game code that relies on them.
[Collection("Engine")]
public class CoreHelpersTests
{
    // A battle card takes damage with the card game's own rules (truncation, the 1.5 boost behind a
    // shield), then the battlefield is copied with protobuf as the AI does and compared as the
    // server does before it resends it.
    [Fact]
    public void BattleCardDamageIsExactAndSurvivesTheProtobufCopy()
    {
        var card = new NetCard { CharacterType = true, ExpectedPower = new FInt(2.3f) };
        card.SetCA_MAX_HEALTH(12);
        card.SetCA_HEALTH(12);
        card.SetCA_SHIELD(5);
        var bf = new NetBattlefield { Cards = new NetCollection(new List<NetType> { card }) };

        card.ReciveDamagePiercing(new FInt(3.9f), bf, null, 0); // 3 boosted to 4.5, all on the shield
        Assert.Equal(500, card.GetCA_SHIELD().storage);
        Assert.Equal(12, card.GetCA_HEALTH());
        card.ReciveTrueDamage(3, bf, null, 0);                  // any shield left: 3 * 1.5 off health
        Assert.Equal(7500, card.GetCA_HEALTH().storage);
        card.ReciveNormalDamage(2, bf, null, 0);                // 0.5 shield is no whole point: no block
        Assert.Equal(500, card.GetCA_SHIELD().storage);
        Assert.Equal("5.5", card.GetCA_HEALTH().ToString());
        card.ReciveNormalDamage(new FInt(0.9f), bf, null, 0);   // below one point does nothing
        Assert.Equal(5500, card.GetCA_HEALTH().storage);

        NetBattlefield copy = bf.CloneAndRemember();
        var copied = (NetCard)copy.Cards.value[0];
        Assert.Equal(5500, copied.GetCA_HEALTH().storage);
        Assert.Equal(500, copied.GetCA_SHIELD().storage);
        Assert.Equal(2300, copied.ExpectedPower.storage);
        Assert.True(NetType.ValueEqual(bf, copy));

        copied.ReciveTrueDamage(1, copy, null, 0);
        Assert.Equal(4000, copied.GetCA_HEALTH().storage);
        Assert.False(NetType.ValueEqual(bf, copy));
        copy = bf.CloneAndRemember();
        ((NetCard)copy.Cards.value[0]).ExpectedPower += 0.5f;
        Assert.False(NetType.ValueEqual(bf, copy));
    }

    // A player group that moves reveals the fog of war within its view radius (2.9 counts as 2),
    // except where a hill between it and the hex blocks the sight line; no monster may spawn
    // within that radius, seen or not.
    [Fact]
    public void PlayerGroupRevealsTheMapAndKeepsSpawnsOutOfItsViewRadius()
    {
        EngineLoop.Reset();
        try
        {
            var at = new Vector3i(8, 8, -16);
            var hill = at + HexNeighbors.neighbours[0];
            World world = MakeWorld(new V3iRect(new Vector3i(0, 0, 0), new Vector3i(20, 20, -40)));
            world.hexes[hill] = Cell(hill, TerrainInfo.Type.hill);
            new GameInstance();

            var group = new Group { ownerID = 1, viewRadius = new FInt(2.9f) };
            GameInstance.Get().RegisterGroup(group);
            group.SetPosition(at);

            ClientFoW fow = GameInstance.Get().GetCurentClientFoW();
            Assert.True(fow.GetValueAt(at));
            Assert.True(fow.GetValueAt(hill));
            Assert.True(fow.GetValueAt(at + HexNeighbors.neighbours[3] + HexNeighbors.neighbours[3]));
            Assert.False(fow.GetValueAt(hill + HexNeighbors.neighbours[0]));
            Assert.False(fow.GetValueAt(new Vector3i(at.x, at.y - 3, at.z + 3)));
            // The two hexes whose sight lines graze the hill's edges may fall either way;
            // everything else within 2 hexes is seen and nothing further.
            int grazing = (fow.GetValueAt(hill + HexNeighbors.neighbours[1]) ? 1 : 0)
                + (fow.GetValueAt(hill + HexNeighbors.neighbours[5]) ? 1 : 0);
            Assert.Equal(1 + 6 + 12 - 3 + grazing, GameInstance.Get().GetCurentDiscoveredArea());

            Assert.False(GameInstance.ValidForGroupSpawn(null, hill + HexNeighbors.neighbours[0]));
            Assert.False(GameInstance.ValidForGroupSpawn(null, new Vector3i(at.x + 1, at.y + 1, at.z - 2)));
            Assert.True(GameInstance.ValidForGroupSpawn(null, new Vector3i(at.x + 1, at.y + 2, at.z - 3)));
        }
        finally
        {
            GameInstance.Clear();
            EngineLoop.Reset();
        }
    }

    // A hostile group at sea hunts the player within its hunting range (rings are scanned outwards,
    // so one further away is never taken) and sails round the island in the way; with no player in
    // range and no wandering it stays put.
    [Fact]
    public void HostileGroupHuntsThePlayerInRangeAndSailsRoundLand()
    {
        EngineLoop.Reset();
        var job = new MovementJob();
        try
        {
            World world = MakeWorld(new V3iRect(new Vector3i(0, 0, 0), new Vector3i(10, 10, -20)));
            for (int x = 0; x <= 10; x++)
                for (int y = 0; y <= 10; y++)
                    world.hexes[new Vector3i(x, y, -x - y)] = Cell(new Vector3i(x, y, -x - y), TerrainInfo.Type.sea);
            var unit = new Vector3i(5, 5, -10);
            var north = HexNeighbors.neighbours[0];
            var south = HexNeighbors.neighbours[3];
            var island = unit + north;
            world.hexes[island] = Cell(island, TerrainInfo.Type.normal);
            var near = island + north;                    // 2 hexes away, behind the island
            var far = unit + south + south + south;       // 3 hexes away

            job.unitPos = unit;
            job.owner = unit;
            job.huntPlayersRange = 2;
            job.moveIfNoPlayers = false;
            job.playerPositions = new MHJList<Vector3i>(new[] { far, near }, Allocator.Persistent);
            job.bufferArea = new MHJList<Vector3i>(1 + 3 * MovementJob.viewRadius * (MovementJob.viewRadius + 1), Allocator.Persistent);
            job.random = new MHRandom(7);
            job.Execute();

            Vector3i[] path = job.bufferArea.Get();
            Assert.NotNull(path);
            Assert.Equal(4, path.Length);
            Assert.Equal(unit, path[0]);
            Assert.Equal(near, path[3]);
            for (int i = 1; i < path.Length; i++)
            {
                Assert.Equal(1, HexCoordinates.HexDistance(path[i - 1], path[i]));
                Assert.NotEqual(island, path[i]);
            }

            job.playerPositions.Destroy();
            job.playerPositions = new MHJList<Vector3i>(new[] { far }, Allocator.Persistent);
            job.Execute();
            Assert.Equal(0, job.bufferArea.Count);
        }
        finally
        {
            job.playerPositions.Destroy();
            job.bufferArea.Destroy();
            EngineLoop.Reset();
        }
    }

    // The world registers itself in Start, as it does in its scene.
    private static World MakeWorld(V3iRect playable)
    {
        World world = new GameObject("World").AddComponent<World>();
        world.playableArea = playable;
        EngineLoop.Tick();
        Assert.Same(world, World.GetInstance());
        return world;
    }

    private static DataCell Cell(Vector3i pos, TerrainInfo.Type type)
    {
        return new DataCell
        {
            position = pos,
            dataCellTerrainInfo = new DataCellTerrainInfo { terrainInfo = new TerrainInfo { type = type } },
        };
    }
}
