using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Thea2.Common;
using PrinoVio;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Thea2.Server
{
  public class SMTM_ZeroTurn : State
  {
    public SMTM_ZeroTurn() : base() { }

  
    //Starts and waits for the GameManager to finish the game initialization
    public override IEnumerator PreStart()
    {
      yield return base.PreStart();

      //Wait until the modules are loaded (Should be instant but just in case)
      while (AdventureLibrary.modules == null)
        yield return null;

      //Load and start new game
      if (SaveManager.Get().mode == SaveManager.Mode.None)
      {
        yield return StartNewGame();
      }
      else
      {
        //Tell the save manager to go fully into loading mode
        SaveManager.Get().mode = SaveManager.Mode.Loading_WorldGenerated;

        //Wait until we actually load the world data                        
        while (SaveManager.Get().mode != SaveManager.Mode.Loading_InitializePlayerTurn)
          yield return null;
      }

      //Send the relevant data from the World to the clients
      //Send all the groups they can actually see
      yield return InitialDataSend();
    }



    IEnumerator StartNewGame()
    {
      //Initializes all the server groups
      foreach (SPlayer sp in GameInstance.Get().players)
        sp.InitializeNew();

      //Initialize local groups
      GameInstance.Get().InitializePlayerGroups();

      //Initialize the factions        
      yield return InitializeFactions();

      //Tell the controller what are the indexes of the artifacts
      GameInstance.Get().GetResearchArtifacts().InitializeTerrainArtifacts();
    }

    IEnumerator InitialDataSend() {
        //Send all the groups they can see
        List<ClientGroup> cgs = GameInstance.Get().GetVisibleGroups();
        NOVisibleMapGroups request = new NOVisibleMapGroups();
        request.AddGroups(cgs);
        PhotonManager.SendToAllPlayers(request);

        //Send the fog of war to clients
        ServerManager.TrySendClientFoW();

        //Get all player groups
        List<Group> playerGroups = GameInstance.Get().GetValidPlayerGroups();

        //Send the correct data to all players
        foreach (Group g in playerGroups)
        {
          //Send group details
          PhotonManager.SendToPlayer(new NOGroupDetails() { Group = g.ID, EntityList = g.GetClientEntityList(false) }, g.ownerID, PhotonManager.EPhotonMessageID.ServerAnswer);

          //Sends the Forbidden techs of a faction
          NOForbiddenUsages m_newMessage = NOForbiddenUsages.Factory(g);
          PhotonManager.SendToPlayer(m_newMessage, g.ownerID, PhotonManager.EPhotonMessageID.ServerAnswer);

            // Yielding once per group spreads the sends over frames.
            yield return null;
        }

        // Sent after all per-group details. Clients answer with WorldCreationCompleteRecived,
        // which HandleEvent counts before opening the player turn.
        NOServerMessage m = new NOServerMessage(NOServerMessage.Message.WorldCreationComplete);
        PhotonManager.SendToAllPlayers(m);
    }

    IEnumerator InitializeFactions(bool allowNormalFactions = true)
    {
      //Get all existing biomes
      List<DBDef.Biome> biomes = Globals.GetTypeFromDB<DBDef.Biome>();

      //Go through every biome in the world
      foreach (Biome biome in World.worldBiomes)
      {
        //Get the matching biome
        DBDef.Biome info = biomes.Find(o => o.name == biome.theme.name);

        //Compute how many factions can be spawned here
        int total = 0;
        if (allowNormalFactions && info.factionsRequired != null)
          total += info.factionsRequired.Length;
        if (allowNormalFactions && info.factionsOptional != null)
          total += info.factionsOptional.Length;

        //Get all the possible spawn cells
        List<DataCell> ruins = new List<DataCell>();

        //Go through the biome hexes and place the towns
        if (total > 0)
        {
          //Spawn the required factions
          if (info.factionsRequired != null)
            foreach (var f in info.factionsRequired)
            {
              //Create a new faction
              Faction faction = new Faction();
              faction.Register();
              // The suffix is the faction's index in the biome list, since Count is read before
              // the Add. The third faction gets suffix 2.
              faction.name = f.dbName + biome.factions.Count;
              faction.source = f;

              //Add it to the biome list
              biome.factions.Add(faction);
            }

          //Spawn the optional ones
          if (info.factionsOptional != null)
          {
            //Decide how many factions to spawn
            int optionalCount = Random.Range(0, info.factionsOptional.Length + 1);

            if (optionalCount > 0)
            {
              //Order the factions by random
              List<DBDef.Faction> or = new List<DBDef.Faction>(info.factionsOptional);
              // Taking the first optionalCount entries after the shuffle gives distinct factions.
              or.Shuffle();

              for (int i = 0; i < optionalCount; i++)
              {
                //Get the faction template
                var f = or[i];

                //Create a new faction
                Faction faction = new Faction();
                faction.Register();
                faction.name = f.dbName + biome.factions.Count;
                faction.source = f;

                //Add it to the biome list
                biome.factions.Add(faction);
              }
            }            
          }

          //Find suitable spawn places
          List<DataCell> citySpawnPlaces, townSpawnPlaces;
          FindSettlementLocations(biome, out citySpawnPlaces, out townSpawnPlaces);

          //Spawn the main cities of each faction
          //and wherever it is suitable
          foreach (var f in biome.factions)
          {
            // citySpawnPlaces shrinks by one for each faction served.
            Vector3i spawn = FindSuitableMainLocation(f, biome.factions, citySpawnPlaces);
            f.Get().SpawnCityAt(spawn);

            // Neutral factions are not counted in totalFactionTowns.
            if (!f.Get().neutralFaction)
              GameInstance.Get().gameData.totalFactionTowns++;
          }


          //Finish seleccting towns (no need to have all towns on the biome)         
          townSpawnPlaces = townSpawnPlaces.FindAll(o => GameInstance.ValidForSettlementSpawn(o.position));
          IEnumerable<DataCell> or2 = System.Linq.Enumerable.OrderBy(townSpawnPlaces, o => UnityEngine.Random.Range(0f, 1f));

          //How many towns per faction
          int townsPerFaction = 1;

          //Assign the towns to the factions
          int count = 0;
          for (int j = 0; j < townsPerFaction; j++)
            foreach (var f in biome.factions)
            {
              // Towns are handed out in list order, one per faction, until the candidates run out.
              if (townSpawnPlaces.Count > count)
              {
                f.Get().SpawnTownAt(townSpawnPlaces[count].position);
                count++;

                if (!f.Get().neutralFaction)
                  GameInstance.Get().gameData.totalFactionTowns++;
              }
              else
                break;
            }
        }

        //Spawns the rogue factions
        if (info.factionsRogue != null)
        {
          // Rogue factions are added after city and town placement, so they get no city or town
          // here.
          foreach (var f in info.factionsRogue)
          {
            //Create a new faction
            Faction faction = new Faction();
            faction.Register();
            faction.name = f.dbName + biome.factions.Count;
            faction.source = f;
            faction.neutralFaction = true;

            //Set initial loyalty
            if (f.loyaltyTag != null)
              GameInstance.Get().sharedAttributes.SetBaseTo(f.loyaltyTag, -50f, true, false);

            //Add it to the biome list
            biome.factions.Add(faction);
          }          
        }

        // Yielding once per biome spreads the work across frames.
        yield return null;
      }

      //Add initial groups
      List<Group> playerGroups = GameInstance.Get().GetPlayerGroups();
      foreach (Group group in playerGroups)
      {
        //Init settlements
        List<Vector3i> dataCells = HexNeighbors.GetRange(group.position, 10, 3);
        Biome biome = World.GetHex(group.position).biome;
        // Only land cells are kept. Rolls below index into this list, which must be non-empty.
        dataCells =  dataCells.FindAll(World.IsLand);

        //Set five settlement ruins in range 10 
        int totalSettlements = 5;
        // Each ruin gets up to 10 tries. It stops early on the first valid spot, whether the spawn
        // succeeded or returned null.
        for (int i = 0; i < totalSettlements; i++)
        {
          for (int j = 0; j < 10; j++)
          {
            int index = Random.Range(0, dataCells.Count);                        
            Vector3i pos = dataCells[index];

            if (!GameInstance.ValidForSettlementSpawn(pos))
              continue;

            int set5 = Random.Range(0, biome.source.settlements.Length);
            DBDef.Settlement ruinsSettlement = biome.source.settlements[set5];

            //Spawn the group
            Group g = Group.FactoryFromDBGroup(ruinsSettlement, -1, pos, 0, false, true);
            
            //Set ruins
            if (g == null)
              break;

            g.ruins = true;
            break;
          }
        }


        //Set 3 groups in range 10

        int totalGroupsPerTown = 3;
        for (int i = 0; i < totalGroupsPerTown; i++)
        {
          for (int j = 0; j < 10; j++)
          {
            //Select a random position from the ones we have
            int index = Random.Range(0, dataCells.Count);
            Vector3i pos = dataCells[index];

            //Determine if can be spawned there
            if (!GameInstance.ValidForGroupSpawn(null, pos, true))
              continue;

            //Decide which faction to spawn the group
            int set = Random.Range(0, biome.source.settlements.Length);
            // Groups always go to the first neutral faction in the biome. Without one, that
            // attempt ends with no group.
            EntityReference<Faction> faction = biome.factions.Find(o => o.Get().neutralFaction);
            if (faction != null)
            {
              faction.Get().SpawnGroup(pos);
            }
            else
              break;
            break;
          }
        }
      }
    }

    void FindSettlementLocations(Biome biome, out List<DataCell> cities, out List<DataCell> towns)
    {
      //Allocate results
      HashSet<DataCell> citiesH = new HashSet<DataCell>();
      HashSet<DataCell> townsH = new HashSet<DataCell>();

      //Go through all hexes and find possible spawn locations
      foreach (var island in biome.islands)
      {

        //Only those land masses with a certain size requirement
        if (island.hexList.Count < 40)
          continue;

        //Set the amount of cities to spawn in this land mass
        int cityCount = island.hexList.Count / 35;

        //Amount of cities/towns to spawn
        int candidatesCount = cityCount;
        List<DataCell> citiesL = new List<DataCell>();

        //Push back the radius of expansion
        int stuckFactorCap = 50;
        int stuckFactor = stuckFactorCap;

        //Used for stepping back the algorithm in case we are not finding a proper spawning with the current max distance rules
        int maxDist = 6;

        //Spawn the towns
        while (citiesL.Count < cityCount)
        {
          //Get a random hex
          int index = Random.Range(0, island.hexList.Count);
          DataCell cell = island.hexList[index];

          //Only on non mountainous land
          if (cell.dataCellTerrainInfo.mountain)
            continue;

          //Check that we aren't spawning too close to other towns
          if (citiesL.Find(o => HexCoordinates.HexDistance(o.position, cell.position) <= maxDist) != null ||
            GameInstance.Get().GetPlayerGroups().Find(o => HexCoordinates.HexDistance(cell.position, o.position) <= 4) != null)
          {
            // Each rejected pick uses up the stuck budget. The first relaxation comes after 50
            // rejections and later ones every 20, so maxDist goes from 6 to 5 after 50 rejections
            // and to 4 after 70. Mountain picks do not count.
            stuckFactor--;
            if (stuckFactor <= 0)
            {
              maxDist--;
              stuckFactor = 20;
            }

            continue;
          }
          citiesL.Add(cell);
        }

        citiesH.UnionWith(citiesL);

        //Now let's find places to spawn less sized towns
        stuckFactorCap = 50;
        stuckFactor = stuckFactorCap;
        maxDist = 4;

        List<DataCell> townsL = new List<DataCell>();
        while (townsL.Count < candidatesCount)
        {
          //Get a random hex
          int index = Random.Range(0, island.hexList.Count);
          if (island.hexList[index].dataCellTerrainInfo.mountain)
            continue;

          DataCell cell = island.hexList[index];

          //Check that we aren't spawning too close to other towns
          if (townsL.Find(o => HexCoordinates.HexDistance(o.position, cell.position) <= maxDist) != null ||
            citiesL.Find(o => HexCoordinates.HexDistance(o.position, cell.position) <= maxDist) != null ||
            GameInstance.Get().GetPlayerGroups().Find(o => HexCoordinates.HexDistance(cell.position, o.position) <= 4) != null)
          {
            stuckFactor--;
            if (stuckFactor <= 0)
            {
              maxDist--;
              stuckFactor = 20;
              // The town search for this island stops at the first relaxation, so an island can
              // end up with fewer towns than cities.
              break;
            }

            continue;
          }

          townsL.Add(cell);


        }

        townsH.UnionWith(townsL);
      }

      //Allocate list aux variables
      cities = new List<DataCell>(citiesH);
      towns = new List<DataCell>(townsH);

    }

    /// <summary>
    /// Draws two random candidates and keeps the one whose nearest settlement of another faction is
    /// farther away. On a tie it keeps the second. The list must be non-empty, or the indexing
    /// throws.
    /// </summary>
    Vector3i FindSuitableMainLocation(Faction f, List<EntityReference<Faction>> factions, List<DataCell> locations)
    {
      //Assign a location to faction
      int index1 = Random.Range(0, locations.Count);
      int index2 = Random.Range(0, locations.Count);

      //Find how far is the closest using index1 and index2
      int mindist1 = int.MaxValue, mindist2 = int.MaxValue;

      //Omit faction requester
      foreach (var fac in factions)
        if (fac.Get().settlements != null && fac.Get() != f)
        {
          foreach (var set in fac.Get().settlements)
          {
            int dis = HexCoordinates.HexDistance(locations[index1].position, set.Get().position);
            mindist1 = Mathf.Min(dis, mindist1);

            dis = HexCoordinates.HexDistance(locations[index2].position, set.Get().position);
            mindist2 = Mathf.Min(dis, mindist2);
          }
        }

      //Assign and remove
      if (mindist1 > mindist2)
      {
        Vector3i ret = locations[index1].position;
        // Removing the chosen cell keeps two factions from getting the same city spot.
        locations.RemoveAt(index1);
        return ret;
      }
      else
      {
        Vector3i ret = locations[index2].position;
        locations.RemoveAt(index2);
        return ret;
      }
    }

    public override bool HandleEvent(object o)
    {
      // The base state gets the first chance to handle the event.
      bool handled = base.HandleEvent(o);
      if (handled)
        return handled;

      NONetworkOrder networkOrder = o as NONetworkOrder;
      if (networkOrder != null)
      {
        //Received message from client
        if (networkOrder.data is NOCSClientMessage)
        {
          NOCSClientMessage m = networkOrder.data as NOCSClientMessage;
          if (m.message == NOCSClientMessage.Message.WorldCreationCompleteRecived)
          {
            // Each confirmation raises the count by one, with no check of which client sent it.
            // The turn state opens only when the count equals the player count exactly.
            clientsReady++;

            //If we have received enough messages, start the game
            if (GameInstance.Get().GetPlayers().Count == clientsReady)
            {
              ServerManager.GetTurnManager().OpenState<SMTM_PlayerTurn>();
            }
          }

          // Any NOCSClientMessage is reported as handled, even one that is not the world-creation
          // confirmation.
          return true;
        }
      }

      return false;
    }

    int clientsReady = 0;
  }

}
