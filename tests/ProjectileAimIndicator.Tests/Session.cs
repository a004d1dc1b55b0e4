using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectileAimIndicator.Tests;

/// <summary>One game session: a new world and settings folder, the plug-in started as the loader starts it, and
/// the scene with the held item.</summary>
internal sealed class Session
{
    public const string Id = "galteno.sotf.projectileaimindicator";
    private readonly StringWriter _log = new();
    public readonly BasePlugin Plugin;
    public readonly Scene Scene;

    /// <param name="fullLogging">Written into the settings file before loading; null writes no file.</param>
    public Session(string controller, float pitch = 0f, bool? fullLogging = true)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        if (fullLogging != null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText($"BepInEx/config/{Id}.cfg", $"[Debug]\nFullLogging = {fullLogging}\n");
        }
        Engine.Reset();
        new Harmony(Id).UnpatchAll(Id);
        Console.SetOut(_log);
        Plugin = Loader.Load(typeof(Plugin).Assembly);
        Scene = Scene.Build(controller, pitch);
    }

    public string Log => _log.ToString();
    public LineRenderer Line => Engine.All.SingleOrDefault(o => o.name == "SpearPath(Clone)")?.GetComponent<LineRenderer>();
    public GameObject Marker => Engine.All.SingleOrDefault(o => o.name == "SpearTarget(Clone)");
    public bool Shown => Line != null && Line.gameObject.activeSelf;

    public void Set<T>(string section, string key, T value)
    {
        Plugin.Config.TryGetEntry<T>(section, key, out var entry);
        entry.Value = value;
    }

    public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    /// <summary>The scale that shows a target of this width at 2 % of the screen height, capped at maxMetres.</summary>
    public static float Expected(Camera camera, Vector3 at, float metres, float maxMetres = 1f) =>
        Math.Min(2f * Vector3.Distance(camera.transform.position, at)
            * (float)Math.Tan(camera.fieldOfView * Math.PI / 360) * 0.02f, maxMetres) / metres;

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
}
