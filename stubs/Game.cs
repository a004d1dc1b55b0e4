// Stand-in for the game (Ballistics, Sons.Weapon, Sons.Items.Core, Sons.Gui, TheForest.Utils): weapons whose shots
// fly under gravity and drag over a flat ground (the plane y = 0), their controllers, the item database, the pause
// menu and the local player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ballistics;
using UnityEngine;

namespace Ballistics
{
    public class Weapon : MonoBehaviour
    {
        public Transform physicalSpawnPoint;
    }

    public class ProjectileInfo
    {
        public float maxSpeed, dragCoefficient, weight;
    }

    public class SurfaceImpactInfo
    {
        public RaycastHit rayHit;
        public Weapon weapon;
    }

    public static class BulletHandler
    {
        public class TrajectoryData
        {
            public List<Vector3> arcPoints = new();
            public bool surfaceImpactDetected;
            public SurfaceImpactInfo resultingSurfaceImpactInfo;
        }
    }

    /// <summary>A shot in flight: it lands once its flight time has passed.</summary>
    public class ProjectileImpactObject : MonoBehaviour
    {
        internal SurfaceImpactInfo _landing;
        internal float _landTime;

        private void Update()
        {
            if (Time.unscaledTime >= _landTime)
            {
                Impact(_landing);
            }
        }

        /// <summary>The landing: the shot ends there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Impact(SurfaceImpactInfo surfaceImpactInfo) => gameObject.SetActive(false);
    }
}

namespace Sons.Weapon
{
    public class AmmoProperties
    {
        public string name;
        public ProjectileInfo ProjectileInfo;
    }

    public class Ammo
    {
        public AmmoProperties _properties;
    }

    public class RangedWeapon : Ballistics.Weapon
    {
        public const float StepSeconds = 0.01f, MaxSeconds = 5f;
        private static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

        public Transform _projectilePhysicalSpawnPoint, _aimTransform, _projectileTransform;
        public bool _useModifiedScreenPostion, _isLocalPlayer = true, _showImpactLocation, _laserSight;
        public bool IsAiming;
        public GameObject _trajectoryPathPrefab, _impactTargetPrefab, _impactTargetInstance, _simulatedBullet;
        public ProjectileInfo _simulatedBulletInfo;
        public Ammo _ammo;

        public bool HasLaserSight() => _laserSight;
        public Transform GetProjectileTransform() => _projectileTransform;
        public Ammo GetAmmo() => _ammo;

        /// <summary>The game's own preview (none without a spawn point), from the spawn point, aimed along the
        /// main camera when the fire is redirected to the screen.</summary>
        public BulletHandler.TrajectoryData SimulateTrajectory()
        {
            _simulatedBullet ??= new GameObject("SimulatedBullet");
            return physicalSpawnPoint == null ? new BulletHandler.TrajectoryData() : SimulateTrajectory(physicalSpawnPoint.position,
                _useModifiedScreenPostion ? Camera.main.transform.forward : physicalSpawnPoint.forward);
        }

        /// <summary>The simulated bullet's flight; none without a simulated bullet and its flight data.</summary>
        public BulletHandler.TrajectoryData SimulateTrajectory(Vector3 start, Vector3 direction) =>
            _simulatedBullet == null ? new BulletHandler.TrajectoryData() : Fly(start, direction, _simulatedBulletInfo);

        /// <summary>The real shot: it flies from the spawn point with the loaded ammo and lands later.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot(Vector3 direction, float zeroAngle, int index)
        {
            var flight = Fly(physicalSpawnPoint.position, direction, _ammo?._properties?.ProjectileInfo);
            if (flight.surfaceImpactDetected)
            {
                var shot = new GameObject("Projectile").AddComponent<ProjectileImpactObject>();
                shot._landing = flight.resultingSurfaceImpactInfo;
                shot._landTime = Time.unscaledTime + (flight.arcPoints.Count - 1) * StepSeconds;
            }
        }

        /// <summary>While aimed, a weapon with its own path line and impact option stands its own target at its
        /// preview's impact.</summary>
        private void Update()
        {
            if (_trajectoryPathPrefab == null || !_showImpactLocation || !IsAiming)
            {
                _impactTargetInstance?.SetActive(false);
                return;
            }
            _impactTargetInstance ??= Instantiate(_impactTargetPrefab);
            var preview = SimulateTrajectory();
            _impactTargetInstance.SetActive(preview.surfaceImpactDetected);
            if (preview.surfaceImpactDetected)
            {
                _impactTargetInstance.transform.position = preview.resultingSurfaceImpactInfo.rayHit.point;
            }
        }

        /// <summary>Small time steps under gravity and drag; the ground (y = 0) is the impact, none within
        /// <see cref="MaxSeconds"/> is none.</summary>
        private BulletHandler.TrajectoryData Fly(Vector3 start, Vector3 direction, ProjectileInfo info)
        {
            var data = new BulletHandler.TrajectoryData();
            if (info == null)
            {
                return data;
            }
            var position = start;
            var velocity = direction.normalized * info.maxSpeed;
            data.arcPoints.Add(position);
            for (var t = 0f; t < MaxSeconds && position.y > 0f; t += StepSeconds)
            {
                var next = position + velocity * StepSeconds;
                velocity += (Gravity - velocity * (info.dragCoefficient * velocity.magnitude / info.weight)) * StepSeconds;
                position = next.y > 0f ? next : position + (next - position) * (position.y / (position.y - next.y));
                data.arcPoints.Add(position);
            }
            if (position.y <= 0f)
            {
                data.surfaceImpactDetected = true;
                data.resultingSurfaceImpactInfo = new SurfaceImpactInfo
                {
                    rayHit = new RaycastHit { point = position, normal = Vector3.up },
                    weapon = this,
                };
            }
            return data;
        }
    }

    public class RangedWeaponController : MonoBehaviour
    {
        public enum AttackState { Idle, WindUp }

        public bool _isCharging, IsAiming;
        public AttackState _attackState;
    }

    public class BowWeaponController : RangedWeaponController { }
    public class CrossbowWeaponController : RangedWeaponController { }
    public class SlingshotWeaponController : RangedWeaponController { }
    public class FlareWeaponController : RangedWeaponController { }
    public class RopeGunController : RangedWeaponController { }
    public class StunGunWeaponController : RangedWeaponController { }
    public class GrenadeWeaponController : RangedWeaponController { }
    public class MolotovWeaponController : RangedWeaponController { }
    public class TimeBombWeaponController : RangedWeaponController { }
    public class SmallRockWeaponController : RangedWeaponController { }

    /// <summary>A held severed limb, thrown without a ranged controller.</summary>
    public class SeveredLimbController : MonoBehaviour { }

    /// <summary>A held spear, thrown without a ranged controller.</summary>
    public class SpearWeaponController : MonoBehaviour { }
}

namespace Sons.Items.Core
{
    public class ItemData
    {
        public GameObject HeldPrefab;
    }

    public static class ItemDatabase
    {
        public const int CraftedSpearId = 1;
    }

    public static class ItemDatabaseManager
    {
        public static readonly Dictionary<int, ItemData> Items = new();

        public static ItemData ItemById(int id) => Items.GetValueOrDefault(id);
    }
}

namespace Sons.Gui
{
    public static class PauseMenu
    {
        public static bool IsActive;
    }
}

namespace TheForest.Utils
{
    public class ItemInstance
    {
        public GameObject ItemObject;
    }

    public class PlayerInventory
    {
        public ItemInstance RightHandItem;
    }

    public static class LocalPlayer
    {
        public static bool IsInWorld;
        public static readonly PlayerInventory Inventory = new();
    }
}
