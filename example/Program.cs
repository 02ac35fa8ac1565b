// Plays the game's part: mounts the mod folder as the resource pack and applies the patches as the
// game's mod loader does, then builds each scene from the stand-ins, drives it and prints what changed.
using System.Text.Json;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Animation;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Animation;
using MegaCrit.Sts2.Core.Nodes.RestSite;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.Shops;
using MegaCrit.Sts2.Core.Saves;

// The combat-visuals section and the first two merchant runs share this path. Each run registers
// new skeleton data under it with TakeOverPath, which replaces whatever the resource cache held
// for the path.
const string SkeletonPath = "res://animations/characters/necrobinder/necrobinder_skel_data.tres";

// The mod folder is the one holding the manifest, above this program.
var modFolder = new DirectoryInfo(AppContext.BaseDirectory);
// Climbs one parent folder at a time from the executable's folder until the manifest is found. At
// the filesystem root Parent is null, so the search ends with FileNotFoundException instead of
// looping.
while (!File.Exists(Path.Combine(modFolder.FullName, "NecrobinderSkin.json")))
    modFolder = modFolder.Parent ?? throw new FileNotFoundException("NecrobinderSkin.json not found above the program");

Console.WriteLine("== Load");
Console.WriteLine($"pack mounted: {ProjectSettings.LoadResourcePack(modFolder.FullName)}");
var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(modFolder.FullName, "NecrobinderSkin.json"))).RootElement;
// The Harmony id is the manifest's author and id joined by a dot. GetProperty throws if either key
// is missing, and a JSON null there becomes an empty piece of the id.
var harmony = new Harmony(manifest.GetProperty("author").GetString() + "." + manifest.GetProperty("id").GetString());
// Every Harmony patch class in the mod's assembly is applied here. This has to happen before any
// scene below is built, because each scene's construction and _Ready are what the patches act on.
harmony.PatchAll(typeof(PatchNecrobinderRestSite).Assembly);
foreach (var method in harmony.GetPatchedMethods())
    Console.WriteLine($"patched {method.DeclaringType!.Name}.{method.Name}");

Console.WriteLine("\n== Rest site, Necrobinder");
// Adding the character under a new tree's root makes it enter the tree, which runs _Ready once,
// children before parents. Each section uses its own SceneTree, so no two scenes share a root.
var restSite = new NRestSiteCharacter(new Player(new Necrobinder()));
new SceneTree().Root.AddChild(restSite);
// The ! operators throw NullReferenceException if a node is missing, so an absent node stops the
// run here instead of printing a misleading value.
Console.WriteLine($"Necro visible: {restSite.GetNodeOrNull<CanvasItem>("Necro")!.Visible}, NecroFire visible: {restSite.GetNodeOrNull<CanvasItem>("%NecroFire")!.Visible}");
Console.WriteLine($"ControlRoot child 0: {restSite.GetNodeOrNull("ControlRoot")!.GetChild(0).Name}");
var viewport = restSite.GetNodeOrNull<SubViewport>("%BoobaViewport")!;
var viewRoot = restSite.GetNodeOrNull<Control>("%BoobaViewRoot")!;
Console.WriteLine($"{viewport.GetPath()}: size {viewport.Size}; {viewRoot.Name} scale {viewRoot.Scale}");
for (var i = 0; i < viewRoot.GetChildCount(); i++)
    Console.WriteLine($"  {viewRoot.GetChild(i).GetPath()}");
var glow = PatchNecrobinderRestSite.GetGlowMaterial(restSite);
PrintParameters("glow", glow, "glow_color", "glow_intensity", "base_strength", "pulse_amount", "layer_brightness");
var display = restSite.GetNodeOrNull<TextureRect>("%BoobaDisplay")!;
// Reference comparison: a viewport caches its texture on the first GetTexture, so this is true
// only when the display was given that same viewport's texture.
Console.WriteLine($"{display.GetPath()} shows the viewport's texture: {display.Texture == viewport.GetTexture()}");
PrintParameters("display", display.Material as ShaderMaterial, "soften_amount", "sharpen_amount", "sample_radius", "brightness");
var animator = viewRoot.GetNodeOrNull<AnimationPlayer>("BoobaOverlayAnimator")!;
// The empty string is the default animation library's name.
var sway = animator.GetAnimationLibrary("")!.GetAnimation("overlay_sway")!;
Console.WriteLine($"animator autoplay {animator.Autoplay}, playing {animator.CurrentAnimation}; {sway.Length} s, loop {sway.LoopMode}");
for (var track = 0; track < sway.GetTrackCount(); track++)
    Console.WriteLine($"  track {sway.TrackGetPath(track)}: {sway.TrackGetKeyCount(track)} keys");
var artRoot = restSite.GetNodeOrNull<Control>("ControlRoot/BoobaArtRoot")!;
// Hiding the art root and then calling _Ready a second time by hand shows two things: whether a
// repeated _Ready shows the art again, and whether it adds more children under ControlRoot. The
// tree already ran _Ready once, on AddChild.
artRoot.Visible = false;
restSite._Ready();
Console.WriteLine($"second _Ready: art root visible {artRoot.Visible}, ControlRoot children {restSite.GetNodeOrNull("ControlRoot")!.GetChildCount()}");

Console.WriteLine("\n== Rest site, flame glow off");
restSite.HideFlameGlow();
Console.WriteLine($"base layer modulate {PatchNecrobinderRestSite.GetBaseLayer(restSite).Modulate}");
PrintParameters("glow", glow, "pulse_amount", "layer_brightness");

Console.WriteLine("\n== Rest site, Ironclad");
var otherRestSite = new NRestSiteCharacter(new Player(new Ironclad()));
new SceneTree().Root.AddChild(otherRestSite);
// Control case with a non-Necrobinder character: the check reports whether a node named
// BoobaArtRoot exists anywhere below the character.
Console.WriteLine($"Necro visible: {otherRestSite.GetNodeOrNull<CanvasItem>("Necro")!.Visible}, composite: {otherRestSite.GetNodeOrNull("%BoobaArtRoot") != null}");

Console.WriteLine("\n== Combat background");
var combatTree = new SceneTree();
// The root's size is set before the room is added, so the room's first _Ready sees 1920x1080. Each
// later Size assignment raises SizeChanged. The list ends on the starting size to show whether the
// scales return to their first values.
combatTree.Root.Size = new Vector2I(1920, 1080);
var room = new NCombatRoom();
combatTree.Root.AddChild(room);
foreach (var size in new[] { new Vector2I(1920, 1080), new Vector2I(2560, 1080), new Vector2I(5120, 1440), new Vector2I(1920, 1080) })
{
    combatTree.Root.Size = size;
    Console.WriteLine($"window {size.X}x{size.Y}: BgContainer scale {room.GetNodeOrNull<Control>("%BgContainer")!.Scale}, background scale {room.Background!.Scale}");
}

Console.WriteLine("\n== Necrobinder combat visuals");
// Set before the visuals are created and enter a tree, so anything that reads the setting during
// that step sees 4.
SaveManager.Instance.SettingsSave.Msaa = 4;
// Skeleton data with one animation, three slots and skin entries for slots 0, 1, 2 and 5. Slot 1's
// entry has no attachment, and slot 5 lies past the three slots. Registering it under SkeletonPath
// means a load of that path returns this object.
new SpineSkeletonDataResource(["idle_loop"], 3, (0, "hood"), (1, null), (2, "scythe"), (5, "cape")).TakeOverPath(SkeletonPath);
var visuals = new Necrobinder().CreateVisuals();
new SceneTree().Root.AddChild(visuals);
var sprite = visuals.GetNodeOrNull<SpineSprite>("%Visuals")!;
Console.WriteLine($"viewport MSAA {visuals.GetViewport()!.Msaa2D}; skeleton data {sprite.SkeletonDataRes?.ResourcePath}");
Console.WriteLine($"scale {sprite.Scale}, position {sprite.Position}, HeadBoneNode queued for deletion: {sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion()}");
var slots = sprite.GetSkeleton()!.GetSlots();
for (var i = 0; i < slots.Count; i++)
    Console.WriteLine($"  slot {i}: {slots[i].As<SpineSlot>().GetAttachment() ?? "(empty)"}");

Console.WriteLine("\n== Necrobinder death idle");
PlayDeath(new Necrobinder(), "idle_loop", "die", "die_idle");
Console.WriteLine("-- a skeleton without die_idle");
// Same sequence, but with no die_idle clip in the skeleton.
PlayDeath(new Necrobinder(), "idle_loop", "die");

Console.WriteLine("\n== Merchant");
ShowMerchant(SkeletonPath, "relaxed_loop", "idle_loop");
ShowMerchant(SkeletonPath, "idle_loop");
// A different skeleton path, to compare against the two runs that use SkeletonPath.
ShowMerchant("res://animations/merchant/merchant_skel_data.tres", "relaxed_loop");

Console.WriteLine("\n== NSpineAutoPlayer");
AutoPlay("", "idle");
// First run: an empty AnimationName with only "idle" in the skeleton. Second run: a named
// animation that the skeleton does contain.
AutoPlay("attack", "idle", "attack", "hurt");

// A null material prints "none". A parameter that was never set comes back as an empty Variant,
// which prints "<null>".
static void PrintParameters(string label, ShaderMaterial? material, params string[] names)
    => Console.WriteLine($"{label} shader: " + (material == null ? "none" : string.Join(", ", names.Select(name => $"{name}={material.GetShaderParameter(name)}"))));

// The animator plays its initial state on track 0 as soon as it is generated. The Dead trigger
// picks a branch from the current state or, failing that, from the any-state. Each
// OnAnimationCompleted moves on only if the current state has a NextState, so the second
// completion shows whether the final state holds.
static void PlayDeath(CharacterModel character, params string[] animations)
{
    var sprite = new SpineSprite { SkeletonDataRes = new SpineSkeletonDataResource(animations) };
    var animator = character.GenerateAnimator(new MegaSprite(sprite));
    Console.WriteLine($"tracked: {PatchNecrobinderDeathIdle.IsTracked(animator)}");
    Print("generated");
    animator.SetTrigger("Dead");
    Print("Dead triggered");
    animator.OnAnimationCompleted();
    Print("clip completed");
    animator.OnAnimationCompleted();
    Print("clip completed again");

    void Print(string step)
    {
        // A track that was never set reads back as (null, false).
        var track = sprite.GetAnimationState().GetCurrent(0);
        Console.WriteLine($"  {step}: state {animator.CurrentStateId}, track 0 plays {track.Animation} (loop {track.Loop})");
    }
}

static void ShowMerchant(string path, params string[] animations)
{
    var data = new SpineSkeletonDataResource(animations);
    // The data is registered under the path before the merchant is built, so anything that loads
    // that path while the scene is being set up gets this data.
    data.TakeOverPath(path);
    var merchant = new NMerchantCharacter(data);
    new SceneTree().Root.AddChild(merchant);
    var sprite = merchant.GetNodeOrNull<SpineSprite>("SpineSprite")!;
    var track = sprite.GetAnimationState().GetCurrent(0);
    // A track 0 that was never set has a null animation, which prints "nothing".
    Console.WriteLine($"  {path} [{string.Join(", ", animations)}]: scale {sprite.Scale}, position {sprite.Position}, track 0 plays {track.Animation ?? "nothing"}, HeadBoneNode queued for deletion: {sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion()}");
}

static void AutoPlay(string animationName, params string[] animations)
{
    var sprite = new SpineSprite { SkeletonDataRes = new SpineSkeletonDataResource(animations) };
    // The player is parented to the sprite before the sprite enters the tree, so the player's
    // _Ready runs while it already sits under the sprite, and before the sprite's own _Ready.
    sprite.AddChild(new NSpineAutoPlayer { AnimationName = animationName });
    new SceneTree().Root.AddChild(sprite);
    var track = sprite.GetAnimationState().GetCurrent(0);
    Console.WriteLine($"  [{string.Join(", ", animations)}], AnimationName \"{animationName}\": track 0 plays {track.Animation} (loop {track.Loop})");
}
