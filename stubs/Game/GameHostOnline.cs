// Stand-in for the game's online side and the other mods' part in it, driven by the host: an
// offline game or a named Photon room, other players joining, Steam running or not, and the
// installed mods (PLL, TerrainRandomiser, the TFA mod) with their maps.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Photon.Pun;
using PLL.Library;
using Steamworks;
using TrueFinalAscent;
using UnityEngine;

public static partial class GameHost
{
    private static int _nextActor = 2;

    public static void GoOffline()
    {
        LeaveRoom();
        PhotonNetwork.OfflineMode = true;
    }

    /// <summary>
    /// Joins a named room; the local player is registered like every player of the room.
    /// </summary>
    public static void JoinRoom(string roomName)
    {
        LeaveRoom();
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.JoinRoom(roomName);
        GameHandler.AddService(new SteamLobbyHandler { LobbySteamId = new CSteamID(109775240000000000UL + (ulong)Math.Abs(roomName.GetHashCode() % 100000)) });
        RegisterPlayer(PhotonNetwork.LocalPlayer);
        Tr.Share();
    }

    public static void LeaveRoom()
    {
        if (PhotonNetwork.InRoom)
        {
            PhotonNetwork.LeaveRoom();
        }

        PlayerHandler.Clear();
    }

    /// <summary>
    /// A remote player joins the room with its platform, account id and nickname.
    /// </summary>
    public static void AddRemotePlayer(string platform, string accountId, string nickName)
    {
        var owner = new Photon.Realtime.Player(_nextActor++, nickName);
        owner.CustomProperties["PlatformFamily"] = platform;
        owner.CustomProperties["UserID"] = accountId;
        PhotonNetwork.CurrentRoom.AddPlayer(owner);
        RegisterPlayer(owner);
    }

    /// <summary>
    /// Steam running and logged on, or not; the game's SteamManager starts anew either way.
    /// </summary>
    public static void SetSteam(bool running)
    {
        SteamState.Running = running;
        SteamState.LoggedOn = running;
        foreach (SteamManager manager in Resources.FindObjectsOfTypeAll<SteamManager>())
        {
            UnityEngine.Object.DestroyImmediate(manager.gameObject);
        }

        var steam = new GameObject("SteamManager");
        UnityEngine.Object.DontDestroyOnLoad(steam);
        steam.AddComponent<SteamManager>();
    }

    public static void InstallPll() => Install("af.pll.library", "PLL");

    /// <summary>
    /// TerrainRandomiser with its settings: the local plug-in's, and the room's lobby data.
    /// </summary>
    public static void InstallTerrainRandomiser(TerrainRandomiser.MapSettings settings)
    {
        var plugin = new GameObject("TerrainRandomiser");
        UnityEngine.Object.DontDestroyOnLoad(plugin);
        plugin.AddComponent<TerrainRandomiser.Plugin>().mapSettings = settings;
        Tr.Settings = settings;
        Tr.Share();
    }

    /// <summary>
    /// The TFA mod: every level it loads gets a route of these stages with this seed.
    /// </summary>
    public static void InstallTfa(IReadOnlyList<SegmentSpec> stages, int seed, bool apocalypse)
    {
        Install("com.CptPICHU.peak.truefinalascent", "TrueFinalAscent");
        TrueFinalAscentPlugin.Instance = new TrueFinalAscentPlugin { apocalypse = apocalypse };
        Tfa.Stages = stages;
        Tfa.Seed = seed;
    }

    private static void Install(string guid, string name)
    {
        Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
    }

    private static void RegisterPlayer(Photon.Realtime.Player owner)
    {
        var playerObject = new GameObject("Player " + owner.ActorNumber);
        UnityEngine.Object.DontDestroyOnLoad(playerObject);
        Player player = playerObject.AddComponent<Player>();
        player.photonView = playerObject.AddComponent<PhotonView>();
        player.photonView.Owner = owner;
        PlayerHandler.RegisterPlayer(player);
    }

    internal static void ResetOnline()
    {
        LeaveRoom();
        PhotonNetwork.OfflineMode = true;
        SteamState.Reset();
        PLLLibrary.CurrentSegmentId = null;
        TerrainRandomiser.Plugin.Instance = null;
        TrueFinalAscentPlugin.Instance = null;
        Tfa.Stages = null;
        Tr.Settings = null;
        Chainloader.PluginInfos.Clear();
    }

    /// <summary>
    /// PLL generates each segment as the player enters it and names it by its id.
    /// </summary>
    private static class Pll
    {
        internal static bool Installed => Chainloader.PluginInfos.ContainsKey("af.pll.library");

        /// <summary>
        /// A PLL map is in play from its load until another scene loads.
        /// </summary>
        internal static void Load(bool pllMap)
        {
            PLLLibrary.CurrentSegmentId = Installed && pllMap ? 0 : null;
        }

        internal static void Enter(int segment)
        {
            if (PLLLibrary.CurrentSegmentId != null)
            {
                PLLLibrary.CurrentSegmentId = segment;
            }
        }
    }

    /// <summary>
    /// TerrainRandomiser shares its settings with the room through the lobby data.
    /// </summary>
    private static class Tr
    {
        internal static TerrainRandomiser.MapSettings Settings { get; set; }

        internal static void Share()
        {
            SteamLobbyHandler lobby = GameHandler.GetService<SteamLobbyHandler>();
            if (Settings != null && lobby != null && PhotonNetwork.InRoom)
            {
                SteamState.LobbyData[(lobby.LobbySteamId.m_SteamID, "TR_roomMapSettings")] = JsonConvert.SerializeObject(Settings);
            }
        }
    }

    /// <summary>
    /// The TFA mod's route for a level: a terrain per stage, built like a map segment.
    /// </summary>
    private static class Tfa
    {
        internal static IReadOnlyList<SegmentSpec> Stages { get; set; }

        internal static int Seed { get; set; }

        internal static bool Installed => Stages != null && Chainloader.PluginInfos.ContainsKey("com.CptPICHU.peak.truefinalascent");

        internal static void BuildRoute(Transform map)
        {
            var routeObject = new GameObject("TFA_Route");
            routeObject.transform.SetParent(map);
            TfaRoute route = routeObject.AddComponent<TfaRoute>();
            route.seed = Seed;
            for (int i = 0; i < Stages.Count; i++)
            {
                var terrain = new GameObject("Stage_" + i);
                terrain.transform.SetParent(routeObject.transform);
                BuildTerrain(Stages[i], terrain);
                route.stages.Add(new TfaStage
                {
                    biome = Stages[i].Biome,
                    titleKey = Stages[i].Title,
                    segmentIndex = i,
                    chainIndex = i / Math.Max(1, MapHandler.Instance.segments.Length),
                    terrain = terrain.transform
                });
            }
        }

        internal static void Enter(int segment)
        {
            if (TfaRoute.Current != null)
            {
                TfaRoute.Current.currentStage = segment;
            }
        }
    }
}
