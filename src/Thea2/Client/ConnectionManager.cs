namespace Thea2.Client {
using System;
using System.Linq;
using Common;
using PrinoVio;
using UnityEngine;


public class ConnectionManager : MonoBehaviour {

    private static ConnectionManager instance;
    private bool host;
    private NOPLayerList playersListData;
    private ConnectionScreen connectionScreen;


    public ConnectionManager() {

    }

    public static void Initialize() {

        // On first use this creates the GameObject and listener; later calls only reset the
        // session state.
        if(instance == null) {
            GameObject gmo = new GameObject("ConnectionManager");
            instance = gmo.AddComponent<ConnectionManager>();
            MHEventSystem.RegisterListener<NOPLayerList>(instance.RecivedPlayerList, instance);
        }
        else {
            instance.host = false;
            instance.playersListData = null;
            MHEventSystem.UnRegisterListenersLinkedToObject(instance);
            MHEventSystem.RegisterListener<NOPLayerList>(instance.RecivedPlayerList, instance);
        }
    }


    public static ConnectionManager Get() {
        if(instance == null) {
            Initialize();
        }

        return instance;
    }

    public static NOPLayerList GetPlayerList() {
        if(Get() == null) {
            return null;
        }

        return Get().playersListData;
    }

    public static bool IsMultiplayer() {
        if(Get() == null) {
            return false;
        }
        // Returns false if no player list has been received yet, because playersListData is still null.
        return Get().playersListData != null && Get().playersListData.playerIDs.Count > 1;
    }

    public void Disconnect() {
        // Removes only the listeners; the instance stays and keeps its last player list.
        MHEventSystem.UnRegisterListenersLinkedToObject(instance);
    }


    /// <summary>
    /// Setups the PUN before connecting to Photon Network
    /// </summary>
    public static void MPConnectionPhotonSetup() {
        // Get platform from parameter stored during game opening
        CloudRegionCode region = (CloudRegionCode)PlayerPrefs.GetInt("HostRegion");
        int hostType = PlayerPrefs.GetInt("HostType");
        if(hostType == 0) {
            // HostType 0 means Photon cloud; any other value uses the self-hosted server from the
            // DB settings.
            PhotonNetwork.PhotonServerSettings.HostType = ServerSettings.HostingOption.PhotonCloud;
            PhotonNetwork.PhotonServerSettings.PreferredRegion = region;

            // NOT A LEGIT Solution for automaticaly ending successfully connection host lost
            PhotonNetwork.networkingPeer.DisconnectTimeout = 60000; // Disconnect timeout of 1 min

            // Region none chooses best-region hosting instead of a fixed region.
            if(region == CloudRegionCode.none) {
                // Best Region
                PhotonNetwork.PhotonServerSettings.HostType = ServerSettings.HostingOption.BestRegion;
            }
        }
        else {
            PhotonNetwork.PhotonServerSettings.HostType = ServerSettings.HostingOption.SelfHosted;
            DBDef.ServerSettings settings = Globals.GetInstanceFromDB<DBDef.ServerSettings>(
                "SERVER_SETTINGS-PRIVATE"
            );
            PhotonNetwork.networkingPeer.DisconnectTimeout = settings.clientDisconnectTimeout;
            PhotonNetwork.PhotonServerSettings.ServerAddress = settings.address;
            PhotonNetwork.PhotonServerSettings.ServerPort = settings.port;
        }

        // Send part of account
        if(PlayerProfile.selectedProfile != null) {
            // With a selected profile, the address and port are set again below, overriding the
            // ones from either branch above.
            DBDef.ServerSettings settings = Globals.GetInstanceFromDB<DBDef.ServerSettings>(
                "SERVER_SETTINGS-PRIVATE"
            );
            PhotonNetwork.player.NickName = PlayerProfile.selectedProfile.name;
            // The Photon score field holds the profile id.
            PhotonNetwork.player.SetScore(PlayerProfile.selectedProfile.id);

            string address = PlayerPrefs.GetString("IPJoin");
            int port = settings.port;
            if(address.Contains(":")) {
                // "::"[0] is the char ':', so a "host:port" string gives the host and the port; a
                // port that is not a number leaves the one from the settings.
                string[] split = address.Split("::" [0]);
                address = split[0];
                int typedPort;
                if(int.TryParse(split[1], out typedPort)) port = typedPort;
            }

            PhotonNetwork.PhotonServerSettings.ServerAddress = address;
            PhotonNetwork.PhotonServerSettings.ServerPort = port;
        }
    }


    private void RecivedPlayerList(object sender, object e) {
        playersListData = sender as NOPLayerList;
    }
}
}
