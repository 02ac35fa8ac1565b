/*
 * Keeps the combat background fitted to the window's aspect ratio. The container's _Ready and
 * OnWindowChange postfixes both run ApplyWideAspectBackgroundScale. That method shrinks
 * %BgContainer to 0.9 and, when the live NCombatRoom owns this container, recomputes the
 * horizontal stretch of the room's Background. The room's SetUpBackground postfix recomputes that
 * stretch on its own, so the stretch is reapplied whichever of these runs last.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;

/// <summary>
/// Adjust the combat background for the window's aspect ratio.
///
/// The game already rescales NCombatSceneContainer.%BgContainer on ready/window change.
/// We shrink that container slightly and, for ultra-wide viewports, stretch
/// NCombatRoom.Background's own root scale horizontally after it finishes layout.
/// </summary>
[HarmonyPatch(typeof(NCombatSceneContainer), "_Ready")]
public static class PatchCombatBackgroundAspectReady
{
    [HarmonyPostfix]
    public static void Postfix(NCombatSceneContainer __instance)
    {
        ApplyWideAspectBackgroundScale(__instance);
    }

    internal static void ApplyWideAspectBackgroundScale(NCombatSceneContainer container)
    {
        var bgContainer = container.GetNodeOrNull<Godot.Control>("%BgContainer");
        var window = container.GetTree()?.Root;
        // A zero height would make the ratio below a division by zero, and a missing node or tree
        // leaves nothing to scale, so these cases change nothing.
        if (bgContainer == null || window == null || window.Size.Y <= 0)
            return;

        float ratio = (float)window.Size.X / window.Size.Y;
        if (ratio <= 16f / 9f)
        {
            bgContainer.Scale = Godot.Vector2.One * 0.9f;
            var currentRoom = NCombatRoom.Instance;
            // Only the room whose %CombatSceneContainer is this very container is restretched, so
            // a container outside the current room gets only the 0.9 shrink.
            if (currentRoom?.GetNodeOrNull<Godot.Control>("%CombatSceneContainer") == container)
                PatchCombatRoomBackgroundSetup.ApplyBackgroundRootScale(currentRoom);
            return;
        }

        bgContainer.Scale = Godot.Vector2.One * 0.9f;

        var room = NCombatRoom.Instance;
        if (room?.GetNodeOrNull<Godot.Control>("%CombatSceneContainer") == container)
            PatchCombatRoomBackgroundSetup.ApplyBackgroundRootScale(room);
    }
}

[HarmonyPatch(typeof(NCombatSceneContainer), "OnWindowChange")]
public static class PatchCombatBackgroundAspectWindowChange
{
    [HarmonyPostfix]
    public static void Postfix(NCombatSceneContainer __instance)
    {
        PatchCombatBackgroundAspectReady.ApplyWideAspectBackgroundScale(__instance);
    }
}

[HarmonyPatch(typeof(NCombatRoom), "SetUpBackground")]
public static class PatchCombatRoomBackgroundSetup
{
    [HarmonyPostfix]
    public static void Postfix(NCombatRoom __instance)
    {
        ApplyBackgroundRootScale(__instance);
    }

    internal static void ApplyBackgroundRootScale(NCombatRoom room)
    {
        var background = room.Background;
        var window = room.GetTree()?.Root;
        if (background == null || window == null || window.Size.Y <= 0)
            return;

        float ratio = (float)window.Size.X / window.Size.Y;
        if (ratio <= 16f / 9f)
        {
            // Resetting to one undoes a stretch left over from an earlier, wider window.
            background.Scale = Godot.Vector2.One;
            return;
        }

        // Remap is linear and unbounded: 16:9 gives 1, 21:9 (43/18, about 2.39) gives 1.18, and
        // 32:9 (about 3.56) would give about 1.52 before the clamp cuts it to 1.22. Only X is
        // stretched.
        float strength = Godot.Mathf.Remap(ratio, 16f / 9f, 43f / 18f, 1f, 1.18f);
        strength = Godot.Mathf.Clamp(strength, 1f, 1.22f);
        background.Scale = new Godot.Vector2(strength, 1f);
    }
}
