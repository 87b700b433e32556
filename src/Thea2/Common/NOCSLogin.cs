/*
 * Lobby and setup orders. One rebroadcasts the player list. The others record a player's ready
 * flag, start a single-player game, or store the god and perk choices. Every Activate here ends by
 * sending a fresh NOPLayerList to all players, so each client sees the updated lobby state.
 */
using System;
using System.Collections.Generic;
using Thea2.Server;
using ProtoBuf;
using UnityEngine;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSGetPlayers : NOrder
    {
        public NOCSGetPlayers()
            : base()
        {
        }

        /// <summary>
        /// Any client can trigger this, and the list goes to every player, not only the sender.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            NOPLayerList lst = NOPLayerList.Create();
            PhotonManager.SendToAllPlayers(lst);
        }
    }

    [ProtoContract]
    public class NOCSLobbyReadyStatus : NOrder
    {
        [ProtoMember(1)]
        public bool lobbyStatus;
        /// <summary>
        /// DB name of a god; null or empty leaves the chosen god unchanged.
        /// </summary>
        [ProtoMember(2)]
        public string godSelected;
        /// <summary>
        /// When true, the ready flag is stored and broadcast but the lobby never advances.
        /// </summary>
        [ProtoMember(3)]
        public bool spMode;

        public NOCSLobbyReadyStatus()
            : base()
        {
        }

        public NOCSLobbyReadyStatus(bool lobbyStatus)
            : base()
        {
            this.lobbyStatus = lobbyStatus;
        }

        /// <summary>
        /// Stores the sender's flag first, so the scan sees the new value. allReady stays true only
        /// if every player is ready. Example: three players, two ready and the sender now sends
        /// true, so LobbyContinue runs unless spMode is set. An unknown sender changes nothing and
        /// triggers no broadcast.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            SPlayer player = GameInstance.Get().GetPlayer(source.sender);
            if (player != null)
            {
                player.lobbyReady = lobbyStatus;
                bool allReady = true;
                foreach (SPlayer p in GameInstance.Get().GetPlayers())
                {
                    if (p.lobbyReady == false)
                        allReady = false;
                    // Assigns the god to the sender, whichever player the loop is on.
                    if (!String.IsNullOrEmpty(godSelected))
                    {
                        player.chosenGod = Globals.GetInstanceFromDB<DBDef.God>(godSelected);
                    }
                }
                NOPLayerList lst = NOPLayerList.Create();
                PhotonManager.SendToAllPlayers(lst);
                if (!spMode)
                {
                    if (allReady)
                    {
                        ServerManager.Get().LobbyContinue();
                    }
                }
            }
        }
    }

    [ProtoContract]
    public class NOCSStartSingleplayer : NOrder
    {
        /// <summary>
        /// Protobuf tag 2 is the only member; tags must match on both ends for decoding.
        /// </summary>
        [ProtoMember(2)]
        public string godSelected;

        public NOCSStartSingleplayer()
            : base()
        {
        }

        /// <summary>
        /// Unlike the ready order, this sets the chosen god on every player, then broadcasts and
        /// starts the single-player game; nothing happens if the sender is unknown.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            SPlayer player = GameInstance.Get().GetPlayer(source.sender);
            if (player != null)
            {
                foreach (SPlayer p in GameInstance.Get().GetPlayers())
                {
                    if (!String.IsNullOrEmpty(godSelected))
                    {
                        p.chosenGod = Globals.GetInstanceFromDB<DBDef.God>(godSelected);
                    }
                }
                NOPLayerList lst = NOPLayerList.Create();
                PhotonManager.SendToAllPlayers(lst);
                ServerManager.Get().SPGameStart();
            }
        }
    }

    [ProtoContract]
    public class NOCSChosenGodPerks : NOrder
    {
        [ProtoMember(1)]
        public String selectedGod;
        [ProtoMember(2)]
        public List<DBReference<DBDef.Trait>> selectedPerks;

        [ProtoMember(10)]
        public String chosenSubrace;
        [ProtoMember(11)]
        public String chosenSex;
        [ProtoMember(12)]
        public String chosenImage;
        [ProtoMember(13)]
        public String chosenName;
        
        public NOCSChosenGodPerks() { }

        /// <summary>
        /// Builds the order from the locally selected profile; selectedPerks is the profile's own
        /// list object, not a copy.
        /// </summary>
        public static NOCSChosenGodPerks GetLocalChoices()
        {
            return new NOCSChosenGodPerks
            {
                selectedGod = PlayerProfile.selectedProfile.prefferedGod,
                selectedPerks = PlayerProfile.selectedProfile.prefferedTraits,
                chosenSubrace =  PlayerProfile.selectedProfile.chosenSubrace,
                chosenSex = PlayerProfile.selectedProfile.chosenSex,
                chosenImage = PlayerProfile.selectedProfile.chosenImage,
                chosenName = PlayerProfile.selectedProfile.chosenName
            };
        }

        /// <summary>
        /// Stops with a logged error if the sender or the named god is missing. Otherwise it stores
        /// this whole order as playerGodSettings, so perks, subrace, sex, image and name are kept
        /// with the god.
        /// </summary>
        public override void Activate(NONetworkOrder source)
        {
            SPlayer player = GameInstance.Get().players.Find(o => o.ID == source.sender);
            if (player == null)
            {
                UnityEngine.Debug.LogError("[ERROR]Player " + source.sender + " not found!");
                return;
            }
            DBDef.God godChosen = Globals.GetInstanceFromDB<DBDef.God>(selectedGod);
            if (godChosen == null)
            {
                UnityEngine.Debug.LogError("[ERROR]Selected god is " + selectedGod + " but it cannot be found in DB!");
                return;
            }

            player.chosenGod = godChosen;
            player.playerGodSettings = this;
            NOPLayerList lst = NOPLayerList.Create();
            PhotonManager.SendToAllPlayers(lst);
        }
    }
}
