using Ballistics;
using HarmonyLib;
using Sons.Weapon;
using UnityEngine;

namespace ProjectileAimIndicator.Patches;

/// <summary>Shot patches: route each shot, and where it has landed (ground truth for
/// the indicator's estimate). Ranged weapons only.</summary>
public static class ShotPatches
{
    /// <summary>
    /// The parameter types pick the Shoot(Vector3, float, int) overload; a change in its signature
    /// makes PatchAll throw.
    /// </summary>
    [HarmonyPatch(typeof(RangedWeapon), nameof(RangedWeapon.Shoot), typeof(Vector3), typeof(float), typeof(int))]
    public static class Shoot
    {
        /// <summary>
        /// Runs before the game's Shoot. The shot is ignored while no AimWatcher instance exists.
        /// </summary>
        private static void Prefix(RangedWeapon __instance, Vector3 direction, float zeroAngle)
            => AimWatcher.Instance?.Fired(__instance, direction, zeroAngle);
    }

    [HarmonyPatch(typeof(ProjectileImpactObject), nameof(ProjectileImpactObject.Impact))]
    public static class Impact
    {
        /// <summary>
        /// Only the weapon and the hit point are passed on.
        /// </summary>
        private static void Prefix(SurfaceImpactInfo surfaceImpactInfo)
            => AimWatcher.Instance?.Landed(surfaceImpactInfo.weapon, surfaceImpactInfo.rayHit.point);
    }
}
