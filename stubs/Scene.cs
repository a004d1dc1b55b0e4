// Stand-in for the game's world, built the same way for the example and the tests: a main and a second camera,
// the crafted spear in the item database (its path line prefab and a landing target of blank placeholder mesh),
// and the local player in the world holding one item.
using System.Linq;
using Ballistics;
using Sons.Items.Core;
using Sons.Weapon;
using TheForest.Utils;
using UnityEngine;

namespace StandIn
{
    public sealed class Scene
    {
        /// <summary>The held items that the game draws its own path line and landing target for.</summary>
        private static readonly string[] DrawOwn =
        {
            "SpearWeaponController", "SeveredLimbController", "GrenadeWeaponController", "MolotovWeaponController",
            "TimeBombWeaponController", "SmallRockWeaponController", "RopeGunController",
        };

        public Camera MainCamera, SecondCamera;
        public GameObject Item;
        public RangedWeapon Weapon;
        public RangedWeaponController Controller;

        /// <summary>The held item by its controller's type name (SpearWeaponController for the spear, and any name
        /// that is no controller for an item with no ranged part), aimed at <paramref name="pitchDegrees"/> above the horizon.</summary>
        public static Scene Build(string controller, float pitchDegrees)
        {
            var pitch = pitchDegrees * (float)System.Math.PI / 180f;
            var aim = new Vector3(0f, (float)System.Math.Sin(pitch), (float)System.Math.Cos(pitch));
            var scene = new Scene
            {
                MainCamera = Camera("Main Camera", new Vector3(0f, 1.7f, -0.5f), aim, 60f),
                SecondCamera = Camera("Second Camera", new Vector3(15f, 8f, 0f), new Vector3(-1f, 0f, 0f), 40f),
            };
            var spear = OwnIndicator(Held("Spear", aim, typeof(SpearWeaponController)));
            spear.SetActive(false);
            ItemDatabaseManager.Items[ItemDatabase.CraftedSpearId] = new ItemData { HeldPrefab = spear };

            var type = typeof(RangedWeapon).Assembly.GetType("Sons.Weapon." + controller);
            var name = controller.Replace("WeaponController", "").Replace("Controller", "");
            scene.Item = DrawOwn.Contains(controller) ? OwnIndicator(Held(name, aim, type))
                : typeof(RangedWeaponController).IsAssignableFrom(type) ? Held(name, aim, type)
                : new GameObject(name);
            scene.Weapon = scene.Item.GetComponentInChildren<RangedWeapon>(true);
            scene.Controller = scene.Item.GetComponentInChildren<RangedWeaponController>(true);
            LocalPlayer.IsInWorld = true;
            scene.Hold(scene.Item);
            return scene;
        }

        public void Hold(GameObject item) => LocalPlayer.Inventory.RightHandItem = item == null ? null : new ItemInstance { ItemObject = item };

        /// <summary>The player aims, and draws (charges the attack) when asked.</summary>
        public void Aim(bool aiming, bool drawing = false)
        {
            if (Weapon != null)
            {
                Weapon.IsAiming = aiming;
            }
            if (Controller != null)
            {
                Controller.IsAiming = aiming;
                Controller._isCharging = drawing;
                Controller._attackState = drawing ? RangedWeaponController.AttackState.WindUp : RangedWeaponController.AttackState.Idle;
            }
        }

        /// <summary>One shot along the spawn point's aim.</summary>
        public void Fire() => Weapon.Shoot(Weapon.physicalSpawnPoint.forward, 0f, 0);

        private static Camera Camera(string name, Vector3 position, Vector3 forward, float fieldOfView)
        {
            var camera = new GameObject(name) { tag = name == "Main Camera" ? "MainCamera" : "Untagged" }.AddComponent<Camera>();
            (camera.transform.position, camera.transform.forward, camera.fieldOfView) = (position, forward, fieldOfView);
            return camera;
        }

        private static GameObject Held(string name, Vector3 aim, System.Type controller)
        {
            var item = new GameObject(name);
            var weapon = item.AddComponent<RangedWeapon>();
            item.AddComponent(controller);
            var spawn = new GameObject("SpawnPoint").transform;
            spawn.SetParent(item.transform);
            (spawn.position, spawn.forward) = (new Vector3(0f, 1.5f, 0f), aim);
            weapon.physicalSpawnPoint = spawn;
            weapon._ammo = new Ammo
            {
                _properties = new AmmoProperties
                {
                    name = "Ammo",
                    ProjectileInfo = new ProjectileInfo { maxSpeed = 30f, dragCoefficient = 0.001f, weight = 0.1f },
                },
            };
            return item;
        }

        /// <summary>The game's own path line and a landing target 0.5 m wide (a 1 m mesh at scale 0.5).</summary>
        private static GameObject OwnIndicator(GameObject item)
        {
            var weapon = item.GetComponent<RangedWeapon>();
            weapon._trajectoryPathPrefab = new GameObject(item.name + "Path");
            weapon._trajectoryPathPrefab.AddComponent<LineRenderer>();
            weapon._impactTargetPrefab = new GameObject(item.name + "Target");
            var mesh = new GameObject("Mesh");
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds { size = new Vector3(1f, 0.02f, 1f) } };
            mesh.transform.localScale = Vector3.one * 0.5f;
            mesh.transform.SetParent(weapon._impactTargetPrefab.transform);
            weapon._trajectoryPathPrefab.SetActive(false);
            weapon._impactTargetPrefab.SetActive(false);
            weapon._showImpactLocation = true;
            weapon._simulatedBulletInfo = weapon._ammo._properties.ProjectileInfo;
            return item;
        }
    }
}
