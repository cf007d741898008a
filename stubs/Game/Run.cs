// Stand-in for the game's run types: RunManager (start, run id, end), the local Character and its
// stats, Ascents, RunSettings, Player and PlayerHandler, GameHandler services, SteamLobbyHandler
// and SteamManager. The methods the plug-in patches keep their names and parameter names and are
// never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Steamworks;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager Instance { get; private set; }

    public Guid RunId { get; private set; }

    public float timeSinceRunStarted;

    public bool running;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        if (running)
        {
            timeSinceRunStarted += Time.deltaTime;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        running = true;
        timeSinceRunStarted = 0f;
    }

    /// <summary>
    /// The lobby's run id, set by the host when the lobby hands it out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunIdForLobby(Guid guid)
    {
        RunId = guid;
    }

    /// <summary>
    /// The run id sent by the room's master client.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ReceiveRunId(string runId)
    {
        RunId = Guid.Parse(runId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame()
    {
        running = false;
    }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter { get; private set; }

    public CharacterRefs refs = new CharacterRefs();

    private void Awake()
    {
        localCharacter = this;
    }

    [Serializable]
    public class CharacterRefs
    {
        public CharacterStats stats = new CharacterStats();
    }
}

[Serializable]
public class CharacterStats
{
    public bool won;
    public float heightInMeters;
}

public static class Ascents
{
    public static int currentAscent;
}

public static class RunSettings
{
    public static bool isMiniRun;

    public static bool IsCustomRun { get; set; }
}

public class Player : MonoBehaviour
{
    public PhotonView photonView;

    /// <summary>
    /// Leaves the room and goes back to the title scene.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LeaveCurrentGame()
    {
        GameHost.LeaveRoom();
        GameHost.LoadTitle();
    }
}

public static class PlayerHandler
{
    private static readonly List<Player> Players = new List<Player>();

    public static IEnumerable<Player> GetAllPlayers()
    {
        Players.RemoveAll(player => !player);
        return Players.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterPlayer(Player player)
    {
        if (!Players.Contains(player))
        {
            Players.Add(player);
        }
    }

    internal static void Clear() => Players.Clear();
}

public static class GameHandler
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

    public static T GetService<T>() => Services.TryGetValue(typeof(T), out object service) ? (T)service : default;

    public static void AddService<T>(T service) => Services[typeof(T)] = service;

    internal static void Clear() => Services.Clear();
}

public class SteamLobbyHandler
{
    public CSteamID LobbySteamId { get; set; }
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance { get; private set; }

    public static bool Initialized { get; private set; }

    private void Awake()
    {
        Instance = this;
        Initialized = SteamAPI.IsSteamRunning();
    }

    private void OnDestroy()
    {
        Initialized = false;
    }
}
