/*
 * Exercises the mod end to end, one job per test. Each test opens a Session on one weapon
 * controller, then changes the aim, the held item, the pause state or a setting. It runs
 * Engine.Frame and reads back what the session exposes: the line renderer, the marker, the log
 * text and the settings file. Each frame adds 1/60 s to Time.unscaledTime, so frame counts in
 * these tests stand for time; for example, 200 frames is about 3.3 s of flight.
 */
using System;
using System.IO;
using System.Linq;
using Ballistics;
using HarmonyLib;
using Sons.Gui;
using Sons.Items.Core;
using Sons.Weapon;
using StandIn;
using TheForest.Utils;
using UnityEngine;
using Xunit;

namespace ProjectileAimIndicator.Tests;

/// <summary>One test a job of ../shared/jobs.md, each from Plugin.Load() through the stand-in's frames.</summary>
public class JobTests
{
    [Fact]
    public void Load_WritesEverySettingAtItsDefault_LogsTheVersion_InstallsTheShotPatches()
    {
        var s = new Session("none", fullLogging: null);

        // BasePlugin names the file after the plug-in's GUID, so Session.Id has to be that GUID
        // for this path to exist.
        var settings = File.ReadAllText($"BepInEx/config/{Session.Id}.cfg");
        foreach (var row in new[]
        {
            "[General]", "Enabled = true", "[Weapons]", "Bow = true", "Crossbow = true", "Slingshot = true", "FlareGun = true",
            "Spear = true", "Thrown = true", "RopeGun = true", "StunGun = false", "Firearm = false", "[Marker]",
            "ScreenSize = 0.02", "MaxMetres = 1", "[Performance]", "LookupSeconds = 0.5", "PathUpdateSeconds = 0",
            "[Debug]", "FullLogging = false",
        })
        {
            // Putting a newline on both sides makes each row match a whole line, so "Bow = true"
            // cannot match inside "Crossbow = true". The extra leading newline on settings lets
            // "[General]", the first line, match as well.
            Assert.Contains("\n" + row + "\n", "\n" + settings);
        }
        // Save writes only the entries that were bound, so this shows that no key named Other was
        // ever bound.
        Assert.DoesNotContain("Other =", settings);
        // The prefix follows ManualLogSource's "[Level: Source] message" form, with the plug-in's
        // name as the source.
        Assert.Contains("[Info: ProjectileAimIndicator] ProjectileAimIndicator 0.2.20 loaded", s.Log);
        Assert.Equal(HideFlags.HideAndDontSave, Engine.All.Single(o => o.name == "ProjectileAimIndicator").hideFlags);
        // Harmony records prefixes against the game methods, so a non-empty list shows that Load
        // installed both shot patches.
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(RangedWeapon).GetMethod(nameof(RangedWeapon.Shoot))).Prefixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(typeof(ProjectileImpactObject).GetMethod(nameof(ProjectileImpactObject.Impact))).Prefixes);
    }

    [Fact]
    public void AimIndicator_AimedSlingshotGetsTheSimulatedPath_AndTheMarkerAtItsImpact_BowOnlyWhileDrawing()
    {
        var s = new Session("SlingshotWeaponController");
        // Every live camera renders each frame and resizes the marker, so turning the second
        // camera off leaves the main camera's sizing for the check below.
        s.Scene.SecondCamera.gameObject.SetActive(false);
        // The crafted spear's target prefab is tipped onto the x axis, and the marker must still
        // face Vector3.up below.
        ItemDatabaseManager.ItemById(ItemDatabase.CraftedSpearId).HeldPrefab
            .GetComponent<RangedWeapon>()._impactTargetPrefab.transform.up = new Vector3(1f, 0f, 0f);
        s.Scene.Aim(true);
        Engine.Frame();

        var spawn = s.Scene.Weapon.physicalSpawnPoint;
        // The test simulates the path again from the same spawn pose, so the drawn line can be
        // compared point by point.
        var path = s.Scene.Weapon.SimulateTrajectory(spawn.position, spawn.forward).arcPoints;
        Assert.True(s.Shown);
        Assert.Equal(path.Count, s.Line.positionCount);
        for (var i = 0; i < path.Count; i++)
        {
            Session.Near(path[i], s.Line.GetPosition(i));
        }
        var impact = path[^1];
        // The last point of the path is the impact, and here it lies on the ground at y = 0 to
        // three decimals.
        Assert.Equal(0f, impact.y, 3);
        Assert.True(s.Marker.activeSelf);
        Session.Near(impact, s.Marker.transform.position);
        Session.Near(Vector3.up, s.Marker.transform.up);
        Session.Near(Vector3.one * Session.Expected(s.Scene.MainCamera, impact, 0.5f), s.Marker.transform.localScale);

        var bow = new Session("BowWeaponController");
        bow.Scene.Aim(true);
        // Aiming for three frames without drawing shows nothing for the bow; the next frame after
        // drawing starts shows it.
        Engine.Frame(3);
        Assert.False(bow.Shown);
        bow.Scene.Aim(true, drawing: true);
        Engine.Frame();
        Assert.True(bow.Shown);
    }

    [Fact]
    public void Hiding_PauseLeavingTheWorldNotAimingOrAnotherItem_HideLineAndMarker()
    {
        var s = new Session("CrossbowWeaponController");
        s.Scene.Aim(true);
        // Each pair hides and then restores one condition. The frame at the top of the loop proves
        // that the previous restore worked, and the final restore is never checked.
        foreach (var (hide, show) in new (Action, Action)[]
        {
            (() => PauseMenu.IsActive = true, () => PauseMenu.IsActive = false),
            (() => LocalPlayer.IsInWorld = false, () => LocalPlayer.IsInWorld = true),
            (() => s.Scene.Aim(false), () => s.Scene.Aim(true)),
            (() => s.Scene.Hold(new GameObject("Stick")), () => s.Scene.Hold(s.Scene.Item)),
        })
        {
            Engine.Frame();
            Assert.True(s.Shown);
            Assert.True(s.Marker.activeSelf);
            hide();
            Engine.Frame();
            Assert.False(s.Shown);
            Assert.False(s.Marker.activeSelf);
            show();
        }
    }

    [Fact]
    public void GameTarget_IsSizedOnItsOwnScale_GetsItBackWhenAnotherItemIsTaken_AndStaysAsDrawnWhenUnticked()
    {
        var s = new Session("SpearWeaponController");
        var weapon = s.Scene.Weapon;
        // The prefab scale of 2 carries through, so the expected size below is twice the
        // camera-based size.
        weapon._impactTargetPrefab.transform.localScale = Vector3.one * 2f;
        s.Scene.Aim(true);
        Engine.Frame();

        var target = weapon._impactTargetInstance;
        // For the spear the game's own target is used and resized, and the mod creates no line of
        // its own.
        Assert.Null(s.Line);
        Assert.Contains("the game's own landing target SpearTarget(Clone) taken, 1.00 m wide at its own scale", s.Log);
        // Cameras render in the order their objects were made, and the second camera's sizing is
        // the one left after the frame, as in the per-camera test.
        Session.Near(Vector3.one * 2f * Session.Expected(s.Scene.SecondCamera, target.transform.position, 1f),
            target.transform.localScale);

        s.Scene.Hold(new GameObject("Stick"));
        Engine.Frame();
        // Switching to another item puts the target back at its prefab scale of 2.
        Session.Near(Vector3.one * 2f, target.transform.localScale);

        s.Set("Weapons", "Spear", false);
        s.Scene.Hold(s.Scene.Item);
        Engine.Frame(3);
        // With the Spear row off, the target is left exactly as the game drew it: still active and
        // at scale 2.
        Assert.True(target.activeSelf);
        Session.Near(Vector3.one * 2f, target.transform.localScale);
    }

    [Fact]
    public void PerCamera_EachCameraSizesTheMarkerForItsOwnView_WithOneLogLineEach()
    {
        var s = new Session("SlingshotWeaponController");
        s.Scene.Aim(true);
        Engine.Frame(5);

        var marker = s.Marker.transform;
        Session.Near(Vector3.one * Session.Expected(s.Scene.SecondCamera, marker.position, 0.5f), marker.localScale);
        // The main camera would give a different size, so each camera resizes the marker for its
        // own view instead of sharing one value.
        Assert.NotEqual(Session.Expected(s.Scene.MainCamera, marker.position, 0.5f), marker.localScale.x, 2);
        // Over 5 frames each camera logs its sizing once, not once per frame.
        Assert.Equal(1, s.Count("Landing target sized for camera Main Camera:"));
        Assert.Equal(1, s.Count("Landing target sized for camera Second Camera:"));
    }

    [Fact]
    public void ShotComparison_APreviewedShotLandsAtTheShownImpact_AShotTurnedAsideIsReportedMissed()
    {
        var s = new Session("SlingshotWeaponController", pitch: 10f);
        s.Scene.Aim(true);
        Engine.Frame();
        s.Scene.Fire();
        // 200 frames is about 3.3 s, which gives the shot time to land.
        Engine.Frame(200);
        Assert.Contains("Slingshot: shot 0.00° off the preview's direction (", s.Log);
        Assert.Contains("Slingshot: shot landed 0.00 m from the shown impact, 0.00 m from the replay's", s.Log);

        // This shot is fired well to the side of the aim, so the preview no longer matches the
        // real shot.
        s.Scene.Weapon.Shoot(new Vector3(0.5f, 0.2f, 1f).normalized, 0f, 0);
        Engine.Frame(200);
        // The patterns require an angle of 20 to 29.99° and a miss of 10 to 99.99 m from the shown
        // impact. The replay still lands exactly where the real shot did.
        Assert.Matches(@"Slingshot: shot 2\d\.\d\d° off the preview's direction, the preview missed", s.Log);
        Assert.Matches(@"Slingshot: shot landed [1-9]\d\.\d\d m from the shown impact, 0\.00 m from the replay's", s.Log);
    }

    [Fact]
    public void Settings_AWeaponRowOrEnabledSetToFalseHidesAtTheNextFrame_MaxMetresCapsAFarMarker()
    {
        var s = new Session("SlingshotWeaponController", pitch: 20f);
        s.Scene.Aim(true);
        Engine.Frame();
        Assert.True(s.Shown);
        foreach (var (section, key) in new[] { ("Weapons", "Slingshot"), ("General", "Enabled") })
        {
            // Each key, first the weapon row and then the master switch, hides the path at the
            // next frame and shows it again once it is set back to true.
            s.Set(section, key, false);
            Engine.Frame();
            Assert.False(s.Shown);
            s.Set(section, key, true);
            Engine.Frame();
            Assert.True(s.Shown);
        }

        s.Set("Marker", "MaxMetres", 0.2f);
        Engine.Frame();
        // The marker is over 30 m away but is held at a scale of 0.4 once MaxMetres is 0.2.
        Assert.True(Vector3.Distance(s.Scene.MainCamera.transform.position, s.Marker.transform.position) > 30f);
        Session.Near(Vector3.one * 0.4f, s.Marker.transform.localScale);
    }

    [Fact]
    public void DiagnosticLog_OffWritesNoStep_OnWritesEachStepOncePerChange()
    {
        var steps = new[] { "Spear indicator found", "Held ", "aim path starts from", "aim path drawn", "no aim path" };
        var off = new Session("SlingshotWeaponController", fullLogging: false);
        off.Scene.Aim(true);
        Engine.Frame(10);
        Assert.True(off.Shown);
        // With full logging off, holding a live spear copy shows that the per-camera sizing line
        // is still written once, while none of the step lines are.
        var spear = UnityEngine.Object.Instantiate(ItemDatabaseManager.ItemById(ItemDatabase.CraftedSpearId).HeldPrefab);
        spear.SetActive(true);
        spear.GetComponent<RangedWeapon>().IsAiming = true;
        off.Scene.Hold(spear);
        Engine.Frame(3);
        Assert.Equal(1, off.Count("Landing target (game's own, Spear) sized for camera Main Camera"));
        Assert.All(steps.Append("game's own landing target"), step => Assert.Equal(0, off.Count(step)));

        var on = new Session("SlingshotWeaponController");
        on.Scene.Aim(true);
        Engine.Frame(10);
        var ammo = on.Scene.Weapon._ammo;
        on.Scene.Weapon._ammo = null;
        Engine.Frame(10);
        on.Scene.Weapon._ammo = ammo;
        Engine.Frame(10);
        // "aim path drawn" appears twice: once before the ammo is removed and once after it
        // returns. "no aim path" appears once for the 10 frames without ammo, so each step is
        // logged only when it changes.
        Assert.Equal(new[] { 1, 1, 1, 2, 1 }, steps.Select(on.Count));
        Assert.Equal(1, on.Count("Slingshot: no aim path, no ammo with flight data loaded"));
    }

    [Fact]
    public void SpearIndicatorMissing_OneErrorLine_AndNothingDrawnForTheSession()
    {
        var s = new Session("SlingshotWeaponController");
        var spear = ItemDatabaseManager.Items[ItemDatabase.CraftedSpearId]
            .HeldPrefab.GetComponent<RangedWeapon>();
        var path = spear._trajectoryPathPrefab;
        // The spear's path prefab is missing only for the first 5 frames. Restoring it and
        // changing a setting afterwards still does not turn the mod back on.
        spear._trajectoryPathPrefab = null;
        s.Scene.Aim(true);
        Engine.Frame(5);
        spear._trajectoryPathPrefab = path;
        s.Set("Marker", "ScreenSize", 0.05f);
        Engine.Frame(5);

        // Exactly one error line is written across all 10 frames and the settings change.
        Assert.Equal(1, s.Count("[Error: ProjectileAimIndicator] The spear's aim indicator was not found (ranged part=True); the mod is off."));
        Assert.Null(s.Line);
        Assert.Null(s.Marker);
    }
}
