namespace ProjectileAimIndicator
{
    using System.Collections.Generic;
    using BelneTro.SotfCommon;
    using Il2CppInterop.Runtime.Attributes;
    using Sons.Gui;
    using Sons.Items.Core;
    using Sons.Weapon;
    using TheForest.Utils;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>Adds an aim indicator to the chosen weapons that the game
    /// draws none for. It always uses the spear's two objects. The first is
    /// its line, drawn along the game's own trajectory simulation. The second
    /// is its landing marker, placed at the impact and turned to the
    /// surface's normal. Where the game draws its own landing target, the
    /// mod takes that target over and sizes it by the same rule.</summary>
    public class AimWatcher : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The static BeforeCamera reaches the watcher only through this.
        /// </summary>
        internal static AimWatcher Instance;

        private GameObject _linePrefab;
        private GameObject _targetPrefab;
        private LineRenderer _line;
        private GameObject _target;
        private bool _failed;
        private int _heldId;
        private RangedWeapon _weapon;
        private RangedWeaponController _controller;
        private Logic.WeaponKind _kind;
        private bool _chosen;           // the mod's indicator answers THIS weapon
        private bool _shown;            // the indicator is drawn for the held one
        private bool _gameOwn;          // the game draws its own target for it
        private GameObject _gameTarget; // ... which this mod then sizes and shows
        /// <summary>
        /// The game target's own localScale at take-over. It is restored on release and used as the
        /// base for sizing.
        /// </summary>
        private Vector3 _gameTargetScale;
        private float _gameTargetMetres;
        private float _nextLookup;      // the next weapon-resolution attempt
        private float _nextPath;        // the next aim path computation
        private bool _hit;
        private Vector3 _shownImpact;
        private Vector3 _shownPos;
        private Vector3 _shownDir;
        private nint _pendingWeapon;
        private Vector3 _pendingShown;
        private Vector3 _pendingReplay;
        private bool _pendingShownHit;
        private bool _pendingReplayHit;
        private float _pendingTime;
        private Logic.WeaponKind _pendingKind;

        // The target's width in metres: measured from the spear prefab's own
        // mesh, 0.5 where the mesh is out of reach.
        private float _targetMetres = 0.5f;

        private float _lastDraw = -1f;  // the last aim path computation
        private int _shotFrame = -1;
        /// <summary>
        /// One log line per camera and per target kind, where true means the mod's own marker.
        /// </summary>
        private readonly HashSet<(int camera, bool target)> _sizedCameras =
            new HashSet<(int, bool)>();

        /// <summary>
        /// Il2CppInterop needs this pointer constructor for a MonoBehaviour injected into IL2CPP.
        /// </summary>
        public AimWatcher(System.IntPtr ptr) : base(ptr) { }

        // forgets the held item, so the next frame looks the weapon up again
        internal void Refresh() => _heldId = 0;

        private void Awake() => Instance = this;

        private void LateUpdate()
        {
            // Set when the spear lookup fails. Nothing clears it, so the mod stays off for the
            // session.
            if (_failed)
            {
                return;
            }
            var weapon = HeldWeapon();
            // Unity's null check counts a destroyed weapon as none.
            if (weapon != null && _gameOwn)
            {
                // the game draws its own landing target for this weapon: that
                // target is taken over to be sized by the same rule the mod's
                // marker is
                Hide();
                // An unchosen weapon's game target is left at the game's own scale.
                if (_chosen)
                {
                    TakeGameTarget(weapon);
                }
                return;
            }

            // With a weapon returned and _gameOwn false, HeldWeapon guarantees a controller, so
            // _controller is set here.
            var midAttack = weapon != null && _controller._isCharging
                && _controller._attackState
                    == RangedWeaponController.AttackState.WindUp;
            if (weapon == null
                || !Logic.Decision.ShouldShow(_kind, _chosen, midAttack, _controller.IsAiming))
            {
                Hide();
                return;
            }
            // The first frame after being hidden draws at once instead of waiting a full interval.
            if (!_shown)
            {
                _nextPath = 0f;
            }
            _shown = true;
            // Unscaled time keeps the throttle running whatever the time scale is.
            if (Time.unscaledTime >= _nextPath)
            {
                DrawPath(weapon);
            }
        }

        private void Hide()
        {
            // Idempotent: it only acts when the indicator is shown.
            if (!_shown)
            {
                return;
            }
            _shown = false;
            if (_line != null)
            {
                _line.gameObject.SetActive(false);
            }
            if (_target != null)
            {
                _target.SetActive(false);
            }
        }

        /// <summary>The held item's ranged weapon once we can follow it. It
        /// needs a ranged controller, or a landing target the game draws
        /// itself. It is none otherwise, and also while the game is paused or
        /// the player is not in the world.</summary>
        private RangedWeapon HeldWeapon()
        {
            // Cached weapon fields are kept while paused or out of the world. Resuming resolves
            // again only if the held item changed.
            if (!LocalPlayer.IsInWorld || PauseMenu.IsActive)
            {
                return null;
            }

            var item = LocalPlayer.Inventory.RightHandItem?.ItemObject;
            var heldId = item == null ? 0 : item.GetInstanceID();
            var changed = heldId != _heldId;
            if (changed)
            {
                // An item change hides the mod's objects and gives back the game target before the
                // new item is looked at.
                Hide();
                ReleaseGameTarget();
            }
            if (item == null)
            {
                _heldId = 0;
                _weapon = null;
                return null;
            }

            // Besides an item change, a lookup is retried no more than once per LookupSeconds.
            // That happens while the weapon is missing, or while the controller is missing and the
            // kind is Other.
            if (changed
                || ((_weapon == null || (_controller == null && _kind == Logic.WeaponKind.Other))
                    && Time.unscaledTime >= _nextLookup))
            {
                _heldId = heldId;
                _nextLookup = Time.unscaledTime + Plugin.LookupSeconds.Value;

                _weapon = item.GetComponentInChildren<RangedWeapon>(true);
                _controller =
                    item.GetComponentInChildren<RangedWeaponController>(true);
                _kind = KindOf(_controller, item);

                // the game's own landing target draws for this weapon: by its
                // kind, or by its own line and impact option
                _gameOwn = _weapon != null
                    && (Logic.Decision.GameDrawsOwn(_kind)
                        || (_controller != null && _weapon._trajectoryPathPrefab != null
                            && _weapon._showImpactLocation));
                var found = _weapon != null
                    && (_controller != null || _gameOwn);
                // Ready is only tried for chosen weapons the game draws nothing for. A failure
                // there leaves the weapon unchosen.
                _chosen = found && Plugin.IsChosen(_kind) && (_gameOwn || Ready());

                // Bits: 1 found, 2 chosen, 4 game's own. A chosen weapon with its own target gives
                // 7. A line is written only when this changes.
                var state = found
                    ? 1 + (_chosen ? 2 : 0) + (_gameOwn ? 4 : 0)
                    : 0;
                if (ModLog.Changed(heldId, "weapon", state))
                {
                    string detail;
                    if (found)
                    {
                        var spawn = ((Ballistics.Weapon)_weapon).physicalSpawnPoint;
                        var pose = _weapon.GetProjectileTransform();
                        detail = $"{_kind} ({(_controller != null ? _controller.GetIl2CppType().Name : "no ranged controller")}), "
                            + $"{(_gameOwn ? $"the game draws its own target, sized by the mod={_chosen}" : $"indicator={_chosen}")} "
                            + $"(game line={_weapon._trajectoryPathPrefab != null}, game option={_weapon._showImpactLocation}), "
                            + $"spawn point {(spawn != null ? spawn.name : "none")} "
                            + $"({(spawn == null || pose == null ? "n/a" : Vector3.Angle(spawn.forward, pose.forward).ToString("F2"))}° from the projectile axis), "
                            + $"laser sight={_weapon.HasLaserSight()}, "
                            + $"spawn is laser copy={spawn != null && spawn == _weapon._projectilePhysicalSpawnPoint}, "
                            + $"modified screen position={_weapon._useModifiedScreenPostion}, ammo {AmmoName(_weapon)}";
                    }
                    else
                    {
                        detail = $"no ranged weapon yet (weapon={_weapon != null}, controller={_controller != null})";
                    }
                    ModLog.Trace("Held " + item.name + ": " + detail);
                }
            }
            if (_weapon != null && (_controller != null || _gameOwn))
            {
                return _weapon;
            }
            return null;
        }

        private static Logic.WeaponKind KindOf(RangedWeaponController c, GameObject held)
        {
            if (c == null)
            {
                // no ranged controller: a severed limb is thrown, a spear is
                // a spear, anything else is none of the mod's kinds
                var itemIsLimb = held.GetComponentInChildren<SeveredLimbController>(true) != null;
                var itemIsSpear = held.GetComponentInChildren<SpearWeaponController>(true) != null;
                return itemIsLimb
                    ? Logic.WeaponKind.Thrown
                    : itemIsSpear ? Logic.WeaponKind.Spear : Logic.WeaponKind.Other;
            }
            // The first match wins. Any ranged controller not listed here counts as a firearm.
            return c.TryCast<BowWeaponController>() != null ? Logic.WeaponKind.Bow
                : c.TryCast<CrossbowWeaponController>() != null ? Logic.WeaponKind.Crossbow
                : c.TryCast<SlingshotWeaponController>() != null ? Logic.WeaponKind.Slingshot
                : c.TryCast<FlareWeaponController>() != null ? Logic.WeaponKind.FlareGun
                : c.TryCast<RopeGunController>() != null ? Logic.WeaponKind.RopeGun
                : c.TryCast<StunGunWeaponController>() != null ? Logic.WeaponKind.StunGun
                : c.TryCast<GrenadeWeaponController>() != null
                    || c.TryCast<MolotovWeaponController>() != null
                    || c.TryCast<TimeBombWeaponController>() != null
                    || c.TryCast<SmallRockWeaponController>() != null
                    ? Logic.WeaponKind.Thrown
                    : Logic.WeaponKind.Firearm;
        }

        /// <summary>While the game draws its own target for the held weapon
        /// (<see cref="_gameOwn"/>), that target becomes the mod's to size, by
        /// the same rule as the mod's marker. One target per held item; a
        /// missing one is tried again on the next frame.</summary>
        private void TakeGameTarget(RangedWeapon weapon)
        {
            // A target is taken once per held item. Only ReleaseGameTarget, on an item change,
            // clears it.
            if (_gameTarget != null)
            {
                return;
            }
            var t = weapon._impactTargetInstance;
            if (t == null)
            {
                // State 0 only logs the first miss for this item, not every frame it retries.
                if (ModLog.Changed(_heldId, "game target", 0))
                {
                    ModLog.Trace($"{_kind}: the game's own landing target does not exist yet (made the first time the game shows its indicator), sized then");
                }
                return;
            }
            _gameTarget = t;
            // Captured before the mod resizes anything, so release restores the game's own scale.
            _gameTargetScale = t.transform.localScale;
            _gameTargetMetres = VisibleWidth(t);
            // A step of the diagnostic log: written only while the full-log setting is on.
            if (ModLog.Full)
            {
                ModLog.Once($"game target {t.GetInstanceID()}",
                    $"{_kind}: the game's own landing target {t.name} taken, {_gameTargetMetres:F2} m wide at its own scale");
            }
        }

        /// <summary>Restores the game target's own scale when the mod lets go of
        /// it (a change of the held item).</summary>
        private void ReleaseGameTarget()
        {
            if (_gameTarget != null)
            {
                // A destroyed target fails Unity's null check, so its scale is not written.
                _gameTarget.transform.localScale = _gameTargetScale;
            }
            _gameTarget = null;
        }

        /// <summary>Width in metres of an object: the largest extent of its
        /// first active mesh, scaled by that mesh's world scale; 0 when there
        /// is none.</summary>
        private static float VisibleWidth(GameObject target)
        {
            // Inactive children are searched, but a filter is skipped when its own object is
            // inactive. Only the first match counts.
            foreach (var filter in target.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.gameObject.activeSelf || filter.sharedMesh == null)
                {
                    continue;
                }
                // Example: bounds 1 × 0.02 × 1 at world scale 0.5 give a 0.5 m width.
                var e = Vector3.Scale(filter.sharedMesh.bounds.size,
                    filter.transform.lossyScale);
                return Mathf.Max(e.x, Mathf.Max(e.y, e.z));
            }
            return 0f;
        }

        /// <summary>Spear objects loaded and the line instance built: everything
        /// a drawn aim path needs, ready.</summary>
        private bool Ready()
        {
            // FindSpear runs only until the prefab is found. Its failure sets _failed.
            if (_linePrefab == null && !FindSpear())
            {
                return false;
            }
            if (_line == null)
            {
                // A copy, so the game's spear prefab is never changed. A prefab without a
                // LineRenderer leaves Ready false.
                _line = Hidden(_linePrefab).GetComponent<LineRenderer>();
            }
            // The marker is optional. Without a target prefab, the path is drawn with no marker.
            if (_target == null && _targetPrefab != null)
            {
                _target = Hidden(_targetPrefab);
            }
            return _line != null;
        }

        private static string AmmoName(RangedWeapon weapon)
        {
            var props = weapon.GetAmmo()?._properties;
            var info = props?.ProjectileInfo;
            return props != null
                ? props.name + " (" + (info == null ? "no flight data"
                    : $"speed {info.maxSpeed:F1} m/s, drag {info.dragCoefficient:F2}, weight {info.weight:F3}") + ")"
                : "none";
        }

        // an inactive copy of a prefab
        private static GameObject Hidden(GameObject prefab)
        {
            var o = Object.Instantiate(prefab);
            o.SetActive(false);
            return o;
        }

        /// <summary>Computes the aim path with the game's own simulation from
        /// the game's launch start, draws it with the spear's line, and places
        /// the landing marker at the impact, turned to the surface.</summary>
        private void DrawPath(RangedWeapon weapon)
        {
            // Scheduled before any fault check, so failures are retried only once per interval.
            _nextPath = Time.unscaledTime + Plugin.PathUpdateSeconds.Value;
            // The code is the first failing step. Its log line is written only when the code
            // changes.
            var fault = !Ready() ? 1
                : !RefreshBulletInfo(weapon) ? 2
                : !Launch(weapon, out _shownPos, out _shownDir) ? 3
                : 0;
            if (ModLog.Changed(_heldId, "path", fault))
            {
                ModLog.Trace($"{_kind}: " + (fault switch
                {
                    0 => "aim path drawn",
                    1 => "no aim path, the spear's line could not be copied",
                    2 => "no aim path, no ammo with flight data loaded",
                    _ => "no aim path, the weapon has no spawn point",
                }));
            }
            if (fault != 0)
            {
                Hide();
                // Marked shown again so LateUpdate does not reset _nextPath. The retry waits an
                // interval while line and marker stay hidden.
                _shown = true;
                return;
            }

            // Simulated from the chosen start, not from the game's default start.
            var path = weapon.SimulateTrajectory(_shownPos, _shownDir);
            var pts = path.arcPoints;
            var count = pts == null ? 0 : pts.Count;
            _line.positionCount = count;
            for (var i = 0; i < count; i++)
            {
                _line.SetPosition(i, pts[i]);
            }
            // A single point draws no line, so the line shows only with two or more points.
            _line.gameObject.SetActive(count > 1);
            _hit = path.surfaceImpactDetected;
            _lastDraw = Time.unscaledTime;
            if (_hit)
            {
                var hit = path.resultingSurfaceImpactInfo.rayHit;
                _shownImpact = hit.point;
                if (_target != null)
                {
                    var t = _target.transform;
                    t.position = hit.point;
                    // Turning up to the normal lays the marker flat on the surface.
                    t.up = hit.normal;
                    // Sized here for the main camera. BeforeCamera sizes it again for each camera
                    // just before it renders.
                    SizeFor(Camera.main, _target, Vector3.one, _targetMetres);
                }
            }
            if (_target != null)
            {
                // With no impact the marker is hidden. Its last pose is kept.
                _target.SetActive(_hit);
            }
        }

        /// <summary>Scales a landing target for a camera: its size on screen by
        /// the marker settings, from its distance and the camera's view.</summary>
        private void SizeFor(Camera cam, GameObject target, Vector3 baseScale, float metres)
        {
            if (cam == null || target == null)
            {
                return;
            }
            var t = target.transform;
            var distance = Vector3.Distance(cam.transform.position, t.position);
            var scale = Logic.Decision.MarkerScale(distance, cam.fieldOfView,
                Plugin.MarkerScreenSize.Value, Plugin.MarkerMaxMetres.Value, metres);
            // The base is one for the mod's marker and the game's own scale for its target, so the
            // game target keeps its proportions.
            t.localScale = baseScale * scale;
            var own = target == _target;
            if (_sizedCameras.Add((cam.GetInstanceID(), own)))
            {
                Plugin.Logger.LogInfo(
                    $"Landing target{(own ? "" : $" (game's own, {_kind})")} sized for camera {cam.name}: {scale * metres:F2} m wide at {distance:F1} m ({cam.fieldOfView:F0}° view)");
            }
        }

        /// <summary>Before each camera renders: the shown targets sized for
        /// that camera.</summary>
        internal static void BeforeCamera(ScriptableRenderContext context, Camera cam)
        {
            var watcher = Instance;
            if (watcher == null)
            {
                return;
            }
            // The mod's marker is a root copy, so activeSelf is enough. The game target must be
            // active in its hierarchy.
            if (watcher._target != null && watcher._target.activeSelf)
            {
                watcher.SizeFor(cam, watcher._target, Vector3.one, watcher._targetMetres);
            }
            if (watcher._gameTarget != null && watcher._gameTarget.activeInHierarchy)
            {
                watcher.SizeFor(cam, watcher._gameTarget, watcher._gameTargetScale,
                    watcher._gameTargetMetres);
            }
        }

        /// <summary>The shot's launch start and direction, from the game's own
        /// launch rule (<see cref="LaunchStart.Now"/>). False when the weapon
        /// has no spawn point.</summary>
        [HideFromIl2Cpp]
        private bool Launch(RangedWeapon weapon, out Vector3 pos, out Vector3 dir)
        {
            // No spawn point gives DrawPath fault 3 with no start computed.
            var spawn = ((Ballistics.Weapon)weapon).physicalSpawnPoint;
            if (spawn == null)
            {
                pos = default;
                dir = default;
                return false;
            }
            var from = LaunchStart.Now(weapon, spawn, out pos, out dir, out _);
            if (ModLog.Changed(_heldId, "launch", (int)from))
            {
                ModLog.Trace($"{_kind}: aim path starts from {from} (the game's launch rule)");
            }
            return true;
        }

        /// <summary>The point a shot spawns from: for a lasered weapon whose
        /// spawn point is the laser's copy, the projectile transform; the
        /// spawn point otherwise.</summary>
        private static Transform SpawnPoint(RangedWeapon weapon)
        {
            var spawn = ((Ballistics.Weapon)weapon).physicalSpawnPoint;
            return spawn != null && weapon.HasLaserSight()
                   && spawn == weapon._projectilePhysicalSpawnPoint
                ? weapon.GetProjectileTransform()
                : spawn;
        }

        /// <summary>A shot of the weapon whose indicator is shown: what the
        /// indicator showed is kept until it lands, beside a replay of the
        /// real shot with the game's own simulation, and the preview's
        /// direction is compared with the real one.</summary>
        internal void Fired(RangedWeapon weapon, Vector3 direction, float zeroAngle)
        {
            // Pointers, not wrappers, tell the same weapon. One shot a frame is compared.
            if (!ModLog.Full || !_shown || weapon.Pointer != _weapon.Pointer
                || Time.frameCount == _shotFrame)
            {
                return;
            }
            _shotFrame = Time.frameCount;
            _pendingWeapon = weapon.Pointer;
            _pendingShown = _shownImpact;
            _pendingShownHit = _hit;
            _pendingKind = _kind;
            _pendingTime = Time.unscaledTime;
            var spawn = SpawnPoint(weapon);
            var replay = spawn != null && RefreshBulletInfo(weapon)
                ? weapon.SimulateTrajectory(spawn.position, direction)
                : null;
            _pendingReplayHit = replay != null && replay.surfaceImpactDetected;
            if (_pendingReplayHit)
            {
                _pendingReplay = replay.resultingSurfaceImpactInfo.rayHit.point;
            }
            var off = BelneTro.SotfCommon.Launch.AngleDegrees(_shownDir.x, _shownDir.y, _shownDir.z,
                direction.x, direction.y, direction.z);
            ModLog.Trace($"{_kind}: shot {off:F2}° off the preview's direction"
                + $"{(BelneTro.SotfCommon.Launch.PreviewMissed(off) ? ", the preview missed" : "")} "
                + $"(path drawn {Time.unscaledTime - _lastDraw:F2} s before, zero angle {zeroAngle:F1}°)");
        }

        /// <summary>The pending shot's landing, against the impact the
        /// indicator showed and the replay's; then nothing is pending.</summary>
        internal void Landed(Ballistics.Weapon weapon, Vector3 point)
        {
            if (weapon?.Pointer != _pendingWeapon)
            {
                return;
            }
            _pendingWeapon = 0;
            ModLog.Trace($"{_pendingKind}: shot landed "
                + (_pendingShownHit ? $"{Vector3.Distance(point, _pendingShown):F2} m from the shown impact" : "where the indicator showed none")
                + ", " + (_pendingReplayHit ? $"{Vector3.Distance(point, _pendingReplay):F2} m from the replay's" : "the replay showed none")
                + $", after {Time.unscaledTime - _pendingTime:F2} s in flight");
        }

        /// <summary>Hands the simulation the weapon's current ammo properties
        /// before it runs. False while the ammo carries no flight data.</summary>
        private static bool RefreshBulletInfo(RangedWeapon weapon)
        {
            // No ammo, or ammo without flight data, means no path is drawn.
            var info = weapon.GetAmmo()?._properties?.ProjectileInfo;
            if (info == null)
            {
                return false;
            }
            // Set before every simulation, so the path follows the ammo loaded now.
            weapon._simulatedBulletInfo = info;
            if (weapon._simulatedBullet == null)
            {
                weapon.SimulateTrajectory(); // makes the game's own simulated bullet
            }
            return true;
        }

        private bool FindSpear()
        {
            // The crafted spear's held prefab is the source of both the line and the marker.
            var spear = ItemDatabaseManager.ItemById(ItemDatabase.CraftedSpearId)?.HeldPrefab
                ?.GetComponentInChildren<RangedWeapon>(true);
            if (spear == null || spear._trajectoryPathPrefab == null)
            {
                // This turns the whole mod off for the session through LateUpdate's early return.
                _failed = true;
                Plugin.Logger.LogError(
                    $"The spear's aim indicator was not found (ranged part={spear != null}); the mod is off.");
                return false;
            }
            _linePrefab = spear._trajectoryPathPrefab;
            _targetPrefab = spear._impactTargetPrefab;

            // A width of 0 means nothing measurable, so the 0.5 m default stays.
            var width = _targetPrefab != null ? VisibleWidth(_targetPrefab) : 0f;
            if (width > 0f)
            {
                _targetMetres = width;
            }
            ModLog.Trace($"Spear indicator found: path={_linePrefab.name}, target={_targetPrefab?.name}, " +
                $"{_targetMetres:F2} m wide at scale 1 ({(width > 0f ? "measured" : "not measurable, default kept")})");
            return true;
        }
    }
}
