/*
 * BepInEx entry point. Awake stores the logger, binds config, then creates History and Tracker
 * before applying Harmony patches, so patch code that reaches Plugin.Tracker finds it set. Start
 * registers the history UI, Update ticks the tracker every frame, and OnDestroy disposes the UI
 * before the tracker.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ClimbInfoTracker;

/// <summary>
/// Soft dependencies make these plugins load first when present, without requiring them.
/// </summary>
[BepInDependency("com.snosz.terrainrandomiser", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("af.pll.library", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.CptPICHU.peak.truefinalascent", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(Id, "ClimbInfoTracker", "0.4.1")]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "com.github.BrilaTec.ClimbInfoTracker";
    public static string Name => "ClimbInfoTracker";
    public static string Version => "0.4.1";

    internal static ManualLogSource Logger { get; private set; } = null!;
    internal static ClimbHistory History { get; private set; } = null!;
    internal static ClimbTracker Tracker { get; private set; } = null!;

    private void Awake()
    {
        Logger = base.Logger;
        Logger.LogInfo($"Plugin {Name} is loaded!");

        PluginConfig.Initialize(Config, Logger);
        History = new ClimbHistory();
        Tracker = new ClimbTracker(History);

        Harmony harmony = new Harmony(Id);
        harmony.PatchAll();
    }

    private void Start()
    {
        ClimbHistoryUi.Register();
    }

    private void Update()
    {
        Tracker.Update();
    }

    private void OnDestroy()
    {
        ClimbHistoryUi.Dispose();
        Tracker.Dispose();
    }
}
