namespace BelneTro.SotfCommon
{
    using System;
    using UnityEngine;

    /// <summary>Where a shot starts, by the game's launch rule:
    /// <c>_useModifiedScreenPostion</c> decides between the spawn point and
    /// the game's own screen-aimed start.</summary>
    internal enum LaunchFrom
    {
        SpawnPoint,       // the weapon's spawn point
        ProjectilePose,   // the laser sight's projectile transform
        GameScreenAim,    // the game's SimulateTrajectory's own launch point
        AimTransform,     // the weapon's aim transform while the local player aims
    }

    internal static class Launch
    {
        /// <summary>How far, in degrees, the preview's direction may be off
        /// the real shot before the preview counts as missed.</summary>
        public const float MaxOffDegrees = 1f;

        /// <summary>
        /// The order of checks is the rule. A spawn point that is not the laser copy wins over
        /// everything, then the laser sight, and only then the screen redirect. With a redirect, an
        /// aiming remote player falls back to the spawn point.
        /// </summary>
        public static LaunchFrom From(bool sameSpawn, bool laserSight,
            bool modifiedScreen, bool weaponAiming, bool localPlayer)
        {
            if (!sameSpawn)
            {
                return LaunchFrom.SpawnPoint;
            }
            if (laserSight)
            {
                return LaunchFrom.ProjectilePose;
            }
            return modifiedScreen
                ? (!weaponAiming
                    ? LaunchFrom.GameScreenAim
                    : localPlayer ? LaunchFrom.AimTransform : LaunchFrom.SpawnPoint)
                : LaunchFrom.SpawnPoint;
        }

        /// <summary>The preview is off the real shot: past <see cref="MaxOffDegrees"/>.</summary>
        public static bool PreviewMissed(float offDegrees) =>
            offDegrees > MaxOffDegrees;

        /// <summary>
        /// The inputs need not be unit length; the result is in 0..180. Components are multiplied
        /// in float before the square root in double.
        /// </summary>
        public static float AngleDegrees(float ax, float ay, float az,
            float bx, float by, float bz)
        {
            var la = Math.Sqrt(ax * ax + ay * ay + az * az);
            var lb = Math.Sqrt(bx * bx + by * by + bz * bz);
            // A zero-length vector has no direction, so it counts as 0°, never as missed.
            if (la < 1e-9 || lb < 1e-9)
            {
                return 0f;
            }
            var cos = (ax * bx + ay * by + az * bz) / (la * lb);
            // Rounding can push cos just past ±1, where Acos would return NaN.
            return (float)(Math.Acos(Math.Clamp(cos, -1.0, 1.0))
                * 180.0 / Math.PI);
        }

        // Checks the launch rule and the angle math against known cases;
        // throws when one of them is wrong.
        public static void SelfCheck()
        {
            // These cases walk From's branches in order. The last one shows a different spawn
            // point beating the laser sight.
            if (From(true, false, true, false, true) != LaunchFrom.GameScreenAim)
            {
                throw new InvalidOperationException("Launch.From is wrong.");
            }
            if (From(true, false, true, true, true) != LaunchFrom.AimTransform)
            {
                throw new InvalidOperationException("Launch.From is wrong.");
            }
            if (From(true, false, true, true, false) != LaunchFrom.SpawnPoint)
            {
                throw new InvalidOperationException("Launch.From is wrong.");
            }
            if (From(true, true, true, false, true) != LaunchFrom.ProjectilePose)
            {
                throw new InvalidOperationException("Launch.From is wrong.");
            }
            if (From(true, false, false, false, true) != LaunchFrom.SpawnPoint)
            {
                throw new InvalidOperationException("Launch.From is wrong.");
            }
            if (From(false, true, true, false, true) != LaunchFrom.SpawnPoint)
            {
                throw new InvalidOperationException("Launch.From is wrong.");
            }

            // a preview turned 40° aside and 5° down counts as missed against
            // a start pitched 2.5° up; the same start against itself does not
            const float pitch = 2.5f * (float)Math.PI / 180f;
            const float yaw = 40f * (float)Math.PI / 180f;
            const float drop = 5f * (float)Math.PI / 180f;
            // The start (0, sin 2.5°, cos 2.5°) is a unit vector pitched 2.5° up.
            var fromY = (float)Math.Sin(pitch);
            var fromZ = (float)Math.Cos(pitch);
            var previewX = (float)(Math.Sin(yaw) * Math.Cos(drop));
            var previewY = -(float)Math.Sin(drop);
            var previewZ = (float)(Math.Cos(yaw) * Math.Cos(drop));
            // About 40° or more from the start, well past MaxOffDegrees. The check demands at
            // least 40.
            var stale = AngleDegrees(previewX, previewY, previewZ, 0f, fromY, fromZ);
            if (!PreviewMissed(stale) || stale < 40f)
            {
                throw new InvalidOperationException(
                    $"Launch replay: stale start only {stale:F1}° off.");
            }
            if (From(true, false, true, false, true) != LaunchFrom.GameScreenAim
                || PreviewMissed(AngleDegrees(0f, fromY, fromZ, 0f, fromY, fromZ)))
            {
                throw new InvalidOperationException(
                    "Launch replay: the new start is not the real one.");
            }
            // Straight ahead against the start must give back the 2.5° pitch, within 0.01°.
            if (Math.Abs(AngleDegrees(0f, 0f, 1f, 0f, fromY, fromZ) - 2.5f) > 0.01f)
            {
                throw new InvalidOperationException(
                    "Launch.AngleDegrees is wrong.");
            }
        }
    }
}
