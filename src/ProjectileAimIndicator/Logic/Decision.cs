using System;

namespace ProjectileAimIndicator.Logic;

/// <summary>Category of each ranged weapon, by its game Name + isThrownItem.</summary>
public enum WeaponKind
{
    /// <summary>
    /// Other is first (value 0), the enum's default. It never shows and gets no config row.
    /// </summary>
    Other, Bow, Crossbow, Slingshot, FlareGun, Spear, Thrown, RopeGun, StunGun, Firearm
}

/// <summary>
/// Pure decisions, checked at load: defaults, view rules, screen-relative size (2 % share,
/// 1 m cap). Game probing in AimWatcher.cs.
/// </summary>
public static class Decision
{
    /// <summary>Default ticked in [Weapons] when the config entry does not exist yet:
    /// every ranged weapon but the firearms and the stun gun.</summary>
    public static bool OnByDefault(WeaponKind kind) => kind switch
    {
        WeaponKind.Other or WeaponKind.Firearm or WeaponKind.StunGun => false,
        _ => true,
    };

    /// <summary>True when the game draws its own aim indicator for this weapon.</summary>
    public static bool GameDrawsOwn(WeaponKind kind) =>
        kind is WeaponKind.Spear or WeaponKind.Thrown or WeaponKind.RopeGun;

    /// <summary>
    /// True when the indicator shows: while the attack is under way, and, for every weapon
    /// but the bow, also while aiming.
    /// </summary>
    public static bool ShouldShow(WeaponKind kind, bool chosen, bool midAttack, bool aiming) =>
        chosen && kind != WeaponKind.Other && (kind == WeaponKind.Bow ? midAttack : midAttack || aiming);

    /// <summary>
    /// Scale of the landing target so that it covers the given share of the screen height at
    /// this distance, never larger than maxMetres on the ground; 1 when the target has no size.
    /// </summary>
    public static float MarkerScale(float distance, float fovDegrees, float screenShare, float maxMetres, float targetMetres)
    {
        // Visible height at this distance is 2·d·tan(fov/2). Example: d = 10 m at 90° gives 20 m,
        // and 20 × 0.02 = 0.4 m. At 100 m it gives 4 m, which the 1 m cap cuts down.
        float metres = Math.Min(2f * distance * (float)Math.Tan(fovDegrees * Math.PI / 360d) * screenShare, maxMetres);
        // Continuing the example: 0.4 / 0.5 = 0.8 and 1 / 0.5 = 2. A negative share clamps to
        // scale 0, never a mirrored target. A zero-size target returns 1 instead of dividing by
        // zero.
        return targetMetres > 0f ? Math.Max(metres, 0f) / targetMetres : 1f;
    }

    /// <summary>Stops loading when the decisions above do not give their expected answers.</summary>
    public static void SelfCheck()
    {
        // These checks restate the rules above; change both together or loading throws.
        if (!OnByDefault(WeaponKind.Bow) || !OnByDefault(WeaponKind.FlareGun) || OnByDefault(WeaponKind.Other)
            || !OnByDefault(WeaponKind.RopeGun) || !OnByDefault(WeaponKind.Thrown) || OnByDefault(WeaponKind.Firearm)
            || OnByDefault(WeaponKind.StunGun) || !GameDrawsOwn(WeaponKind.RopeGun) || !GameDrawsOwn(WeaponKind.Spear)
            || GameDrawsOwn(WeaponKind.Bow) || GameDrawsOwn(WeaponKind.Firearm))
            throw new InvalidOperationException("Decision defaults are wrong.");
        if (ShouldShow(WeaponKind.Bow, true, false, true) || !ShouldShow(WeaponKind.Bow, true, true, false)
            || !ShouldShow(WeaponKind.Slingshot, true, false, true) || ShouldShow(WeaponKind.Slingshot, false, true, true)
            || ShouldShow(WeaponKind.Other, true, true, true))
            throw new InvalidOperationException("Decision rules are wrong.");
        // Worked numbers: 10 m gives 0.8, 100 m hits the cap and gives 2, a zero target gives 1, a
        // negative share gives 0.
        if (Math.Abs(MarkerScale(10f, 90f, 0.02f, 1f, 0.5f) - 0.8f) > 0.0001f
            || Math.Abs(MarkerScale(100f, 90f, 0.02f, 1f, 0.5f) - 2f) > 0.0001f
            || MarkerScale(10f, 90f, 0.02f, 1f, 0f) != 1f
            || MarkerScale(10f, 90f, -1f, 1f, 0.5f) != 0f)
            throw new InvalidOperationException("Decision.MarkerScale is wrong.");
    }
}
