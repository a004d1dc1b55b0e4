/*
 * Loads the mod in a fixed order. It runs the two self checks, then binds every config entry, then
 * creates a hidden, persistent object that carries the watcher. Next it installs the shot patches
 * and then the per-camera hook. IsChosen reads Enabled, which is bound in Load, so it may only be
 * called after Load has run. Each hook sits in its own try, so a failing patch neither blocks the
 * camera hook nor the final loaded message.
 */
using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using ProjectileAimIndicator.Logic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProjectileAimIndicator;

/// <summary>
/// Mod entry point: config, settings file, the watcher component and its patches.
/// </summary>
[BepInPlugin("galteno.sotf.projectileaimindicator", "ProjectileAimIndicator", Version)]
public class Plugin : BasePlugin
{
    internal const string Version = "0.2.20";

    /// <summary>
    /// Set at the start of Load; null until then.
    /// </summary>
    internal static ManualLogSource? Logger;
    internal static ConfigEntry<bool>? FullLogging;
    internal static ConfigEntry<float>? LookupSeconds, PathUpdateSeconds;
    internal static ConfigEntry<float>? MarkerScreenSize, MarkerMaxMetres;
    internal static ConfigEntry<bool>? Enabled;
    /// <summary>
    /// One entry per kind except Other, so IsChosen is always false for Other.
    /// </summary>
    private static readonly Dictionary<WeaponKind, ConfigEntry<bool>> Chosen = new();
    /// <summary>
    /// Holds the converted Il2Cpp delegate that was added to beginCameraRendering, so it stays
    /// referenced for the plugin's lifetime.
    /// </summary>
    private static Il2CppSystem.Action<ScriptableRenderContext, UnityEngine.Camera>? _beforeCamera;

    /// <summary>
    /// The weapon's name in the config file comments (the enum names "FlareGun" and
    /// "Firearm" would mean nothing to you).
    /// </summary>
    private static string Describe(WeaponKind kind) => kind switch
    {
        WeaponKind.FlareGun => "flare gun",
        WeaponKind.Spear => "thrown spear",
        WeaponKind.Thrown => "thrown items (grenade, molotov, time bomb, rocks, severed limbs)",
        WeaponKind.RopeGun => "rope gun",
        WeaponKind.StunGun => "stun gun",
        WeaponKind.Firearm => "firearms (pistol, revolver, shotgun, rifle)",
        _ => kind.ToString().ToLowerInvariant(),
    };

    /// <summary>True when the mod handles this weapon: one switch to turn it all off, and
    /// the weapon's own row in [Weapons].</summary>
    internal static bool IsChosen(WeaponKind kind) =>
        Enabled.Value && Chosen.TryGetValue(kind, out var c) && c.Value;

    public override void Load()
    {
        Logger = Log;
        // Runs before any config is bound. A wrong decision throws here, which stops Load before
        // anything is created.
        Decision.SelfCheck();
        Launch.SelfCheck();
        Enabled = Config.Bind("General", "Enabled", true,
            "True = the weapons ticked in [Weapons] show the aim indicator, and the game's own landing " +
            "target of the items ticked there keeps the same size on screen. False = nothing from this " +
            "mod (the game's own indicators stay as the game draws them).");
        // The bound default from OnByDefault applies only when the entry is new; an existing file
        // keeps its value. Kinds where GameDrawsOwn is true get a description about sizing only.
        foreach (WeaponKind kind in Enum.GetValues(typeof(WeaponKind)))
            if (kind != WeaponKind.Other)
                Chosen[kind] = Config.Bind("Weapons", kind.ToString(),
                    Decision.OnByDefault(kind),
                    (!Decision.GameDrawsOwn(kind)
                        ? $"Show the thrown spear's aim indicator (path and landing target) while aiming the " +
                          $"{Describe(kind)}{(kind == WeaponKind.FlareGun ? " (if the game already draws its own, only its target is sized)" : "")}." +
                          $" Default {Decision.OnByDefault(kind).ToString().ToLowerInvariant()}."
                        : $"The game draws its own aim indicator for the {Describe(kind)}. True = its landing " +
                          $"target keeps the size set in [Marker] in every view (yours and ProjectileCam's preview); " +
                          $"false = the game's own size. Default true."));
        // Passed on as screenShare to MarkerScale, whose result is also capped by MaxMetres. For
        // example, 0.02 at 10 m with a 90° view gives 2·10·tan 45°·0.02 = 0.4 m.
        MarkerScreenSize = Config.Bind("Marker", "ScreenSize", 0.02f,
            "Size of the landing target on your screen, as a share of the screen height: it keeps that size " +
            "near or far. 0.02 = 2 % (default); the game's spear target is about 5 % at 10 m. " +
            "Advised: 0.005 to 0.1.");
        MarkerMaxMetres = Config.Bind("Marker", "MaxMetres", 1f,
            "Largest size of the landing target on the ground, in metres, so a far target never hides what " +
            "you aim at (the game's spear target is 0.5 m). Default 1. Advised: 0.2 to 5.");
        LookupSeconds = Config.Bind("Performance", "LookupSeconds", 0.5f,
            "While the item in your hand shows no ranged weapon yet (just equipped, or not a ranged " +
            "weapon), seconds between two new looks. Advised: 0.1 to 5.");
        PathUpdateSeconds = Config.Bind("Performance", "PathUpdateSeconds", 0f,
            "While aiming, seconds between two path calculations. 0 = every frame, like the game's spear " +
            "indicator (smoothest). Raise it (advised up to 0.1) if aiming costs too much on your PC; the " +
            "line then follows your aim in small steps. Default 0.");
        FullLogging = Config.Bind("Debug", "FullLogging", false,
            "True = the BepInEx log gets every step useful to diagnose a problem (decisions, values read, " +
            "object aimed at, failures with their cause). False = only loading, version and errors.");
        // Called after Logger and FullLogging are both set, since it receives them.
        ModLog.Init(Logger, FullLogging);
        // The type must be registered before AddComponent<AimWatcher> can create it.
        ClassInjector.RegisterTypeInIl2Cpp<AimWatcher>();
        var go = new GameObject("ProjectileAimIndicator");
        // Keeps the watcher alive across scene loads; the hide flags keep it out of the hierarchy
        // and out of saved scenes.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        var watcher = go.AddComponent<AimWatcher>();
        // Any change in any section triggers a refresh, not just changes to the weapon rows.
        Config.SettingChanged += (_, _) => watcher.Refresh();
        // Applies the Shoot and Impact prefixes found in the ShotPatches assembly. On failure it
        // only logs, and the indicator itself still loads.
        try { new Harmony("galteno.sotf.projectileaimindicator").PatchAll(typeof(Patches.ShotPatches).Assembly); }
        catch (Exception e) { Logger.LogError($"Shot patches not installed, no shot is compared with the indicator: {e.Message}"); }
        try
        {
            // Per view: the target is resized per camera, before the camera draws.
            _beforeCamera = (Action<ScriptableRenderContext, UnityEngine.Camera>)AimWatcher.BeforeCamera;
            // Fires for each camera just before it renders, so the target can be sized per view.
            RenderPipelineManager.beginCameraRendering += _beforeCamera;
        }
        catch (Exception e) { Logger.LogError($"Per-camera target size not installed, the target is sized for your own view only: {e.Message}"); }
        // Reached only if no self check threw.
        Logger.LogInfo($"ProjectileAimIndicator {Version} loaded");
    }
}
