namespace BelneTro.SotfCommon
{
    using Ballistics;
    using Sons.Weapon;
    using UnityEngine;

    /// <summary>The game's launch rule, applied once for the preview: a
    /// lasered weapon starts from its laser's pose, a fire the game redirects
    /// starts from the game's own screen-aimed start, an aiming local player
    /// starts from the aim transform, and anything else starts from its spawn
    /// point.</summary>
    internal static class LaunchStart
    {
        /// <summary>The shot's start now, by the same choice the game makes.
        /// For <see cref="LaunchFrom.GameScreenAim"/> the start and direction
        /// come from the first two points of the game's own trajectory
        /// preview, which is handed out in <paramref name="gamePath"/>. It
        /// falls back to the spawn point when that preview has too few points.
        /// The other cases use the chosen transform.</summary>
        public static LaunchFrom Now(RangedWeapon weapon, Transform spawn,
            out Vector3 start, out Vector3 dir,
            out BulletHandler.TrajectoryData gamePath)
        {
            // The first argument compares the caller's spawn point with the laser's copy, not the
            // weapon's current one.
            var from = Launch.From(
                spawn == weapon._projectilePhysicalSpawnPoint,
                weapon.HasLaserSight(),
                weapon._useModifiedScreenPostion,
                weapon.IsAiming,
                weapon._isLocalPlayer);

            // the game's own trajectory preview, computed first
            var preview = weapon.SimulateTrajectory();
            // gamePath stays null unless the screen-aim case finds a usable preview.
            gamePath = null;

            var anchor = spawn;
            switch (from)
            {
                case LaunchFrom.GameScreenAim:
                    var pts = preview.arcPoints;
                    // A direction needs two points. With fewer, the start falls back to the spawn
                    // point, as for the other cases.
                    if (pts != null && pts.Count >= 2)
                    {
                        // the game's own launch point and direction
                        start = pts[0];
                        // The direction follows the first arc segment. Coinciding points would
                        // give a zero vector.
                        dir = (pts[1] - pts[0]).normalized;
                        gamePath = preview;
                        return from;
                    }
                    anchor = spawn;
                    break;
                case LaunchFrom.ProjectilePose:
                    anchor = weapon.GetProjectileTransform() ?? spawn;
                    break;
                case LaunchFrom.AimTransform:
                    // The aim transform comes first, then the projectile transform, then the spawn
                    // point.
                    anchor = weapon._aimTransform != null
                        ? weapon._aimTransform
                        : weapon._projectileTransform;
                    if (anchor == null)
                    {
                        anchor = spawn;
                    }
                    break;
            }

            // The spawn point case and every fallback end here, using the chosen transform's pose.
            start = anchor.position;
            dir = anchor.forward;
            return from;
        }
    }
}
