// The loader's and the game's part, and no more: the loader starts the plug-in, then the player holds one item
// (its controller type from the first argument), aims it at the pitch in degrees from the second, fires one shot
// and puts the item away. What it prints is the mod's own log; the settings file is BepInEx/config/ here.
using System.Globalization;
using StandIn;

Loader.Load(typeof(ProjectileAimIndicator.Plugin).Assembly);
var scene = Scene.Build(args.Length > 0 ? args[0] : "BowWeaponController",
    args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f);
scene.Aim(true, drawing: true);
Engine.Frame(30);
if (scene.Weapon != null)
{
    scene.Fire();
}
Engine.Frame(180);
scene.Hold(null);
Engine.Frame();
