/*
 * Tests individual rules that the jobs depend on. These are: which start and direction
 * LaunchStart.Now picks for a given weapon state, how often a held item is looked up again, how
 * often the path is recomputed, and what happens when a weapon has no spawn point. Each test opens
 * a Session and either calls the rule directly or runs Engine.Frame and reads the line and the
 * log.
 */
using BelneTro.SotfCommon;
using StandIn;
using UnityEngine;
using Xunit;

namespace ProjectileAimIndicator.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void LaunchStart_PicksTheGameLaunchRulesStart_AndFallsBackToTheSpawnPoint()
    {
        var s = new Session("SlingshotWeaponController");
        var weapon = s.Scene.Weapon;
        var spawn = weapon.physicalSpawnPoint;
        weapon._simulatedBulletInfo = weapon._ammo._properties.ProjectileInfo;
        // A new object at (x, 2, 0) keeps the default forward of (0, 0, 1), so the direction
        // checks below expect that forward.
        Transform Pose(float x) => new GameObject("Pose") { transform = { position = new Vector3(x, 2f, 0f) } }.transform;

        void Check(LaunchFrom from, Vector3 start, Vector3 dir)
        {
            Assert.Equal(from, LaunchStart.Now(weapon, spawn, out var s0, out var d0, out _));
            Session.Near(start, s0);
            Session.Near(dir, d0);
        }

        // With none of the fields below set, the spawn point's own pose is used.
        Check(LaunchFrom.SpawnPoint, spawn.position, spawn.forward);
        weapon._projectilePhysicalSpawnPoint = spawn;
        weapon._laserSight = true;
        weapon._projectileTransform = Pose(1f);
        // A laser sight with a projectile spawn point takes both start and direction from the
        // projectile's pose.
        Check(LaunchFrom.ProjectilePose, new Vector3(1f, 2f, 0f), new Vector3(0f, 0f, 1f));
        weapon._laserSight = false;
        weapon._useModifiedScreenPostion = true;
        s.Scene.MainCamera.transform.forward = new Vector3(0.6f, 0f, 0.8f);
        // The modified screen position keeps the spawn start but takes its direction from the main
        // camera's forward.
        Check(LaunchFrom.GameScreenAim, spawn.position, new Vector3(0.6f, 0f, 0.8f));
        weapon.IsAiming = true;
        weapon._aimTransform = Pose(3f);
        Check(LaunchFrom.AimTransform, new Vector3(3f, 2f, 0f), new Vector3(0f, 0f, 1f));
        weapon._aimTransform = null;
        // With no aim transform, the choice stays AimTransform but the projectile pose at x = 1 is
        // used.
        Check(LaunchFrom.AimTransform, new Vector3(1f, 2f, 0f), new Vector3(0f, 0f, 1f));
        // When the weapon is not the local player's, the spawn point is used again, whatever the
        // other fields say.
        weapon._isLocalPlayer = false;
        Check(LaunchFrom.SpawnPoint, spawn.position, spawn.forward);

        // The game's preview from under the ground has one point only: no direction, so the spawn point's pose.
        weapon.IsAiming = false;
        spawn.position = new Vector3(0f, -1f, 0f);
        Assert.Equal(LaunchFrom.GameScreenAim, LaunchStart.Now(weapon, spawn, out var start, out var dir, out var gamePath));
        Assert.Null(gamePath);
        Session.Near(spawn.position, start);
        Session.Near(spawn.forward, dir);
    }

    [Fact]
    public void HeldItem_WithNoRangedWeaponYet_IsLookedAtAgainOnlyEveryLookupSeconds()
    {
        var s = new Session("SlingshotWeaponController");
        s.Scene.Aim(true);
        var hand = new GameObject("Hand");
        s.Scene.Hold(hand);
        Engine.Frame();
        s.Scene.Item.transform.SetParent(hand.transform);
        // The first lookup happens at frame 1. After 26 frames only about 0.43 s has passed, which
        // is less than the 0.5 s LookupSeconds, so the lookup does not repeat. After 36 frames
        // (0.6 s) it does, and the weapon is found.
        Engine.Frame(25);
        Assert.False(s.Shown);
        Engine.Frame(10);
        Assert.True(s.Shown);
    }

    [Fact]
    public void Path_IsRecomputedAtMostEveryPathUpdateSeconds()
    {
        var s = new Session("SlingshotWeaponController");
        s.Set("Performance", "PathUpdateSeconds", 0.25f);
        s.Scene.Aim(true);
        Engine.Frame();
        // Index 1 is checked because the start point stays at the spawn position; only the later
        // points move when the direction turns.
        var first = s.Line.GetPosition(1);
        s.Scene.Weapon.physicalSpawnPoint.forward = new Vector3(0.6f, 0f, 0.8f);
        // 0.25 s is 15 frames. Ten frames after the first drawing is too soon to recompute, while
        // 20 more frames passes that limit.
        Engine.Frame(10);
        Session.Near(first, s.Line.GetPosition(1));
        Engine.Frame(10);
        Assert.NotEqual(first.x, s.Line.GetPosition(1).x, 3);
    }

    [Fact]
    public void Path_WithNoSpawnPoint_IsNotDrawn()
    {
        var s = new Session("FlareWeaponController");
        s.Scene.Weapon.physicalSpawnPoint = null;
        s.Scene.Aim(true);
        Engine.Frame(3);
        Assert.False(s.Shown);
        // The missing spawn point is logged once over three frames, not once per frame.
        Assert.Equal(1, s.Count("FlareGun: no aim path, the weapon has no spawn point"));
    }
}
