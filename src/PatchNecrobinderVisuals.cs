/*
 * Harmony postfix on CharacterModel.CreateVisuals that, for Necrobinder only, reworks the returned
 * combat visuals. It points the %Visuals Spine node at another skeleton data resource, rescales
 * and offsets it, frees its HeadBoneNode, and reapplies each skin attachment to its slot.
 * Separately, it sets viewport MSAA from the saved settings when the visuals enter a tree. Each
 * failing step logs with the [JINROU] prefix and returns, keeping the changes already made.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Combat;

[HarmonyPatch(typeof(CharacterModel), nameof(CharacterModel.CreateVisuals))]
public static class PatchNecrobinderVisuals
{
    [HarmonyPostfix]
    public static void Postfix(CharacterModel __instance, ref NCreatureVisuals? __result)
    {
        // Наш патч — только для Неробиндера.
        if (__instance is not Necrobinder) return;
        if (__result == null || !GodotObject.IsInstanceValid(__result))
        {
            GD.PrintErr("[JINROU] ERROR: combat visuals are null or invalid");
            return;
        }

        // The fresh visuals have no viewport until they enter a tree, so anti-aliasing is applied
        // then; it is hooked up before the %Visuals check, so it still applies when the swap bails out.
        var created = __result;
        created.TreeEntered += () => ApplyConfiguredMsaa(created);

        Node? visuals = __result.GetNodeOrNull("%Visuals");
        if (visuals == null || !GodotObject.IsInstanceValid(visuals))
        {
            GD.PrintErr("[JINROU] ERROR: %Visuals node not found");
            return;
        }

        // CacheMode.Reuse hands back the cached resource when it is already loaded, so repeated
        // visuals share one instance.
        Resource? idleData = ResourceLoader.Load<Resource>("res://animations/characters/necrobinder/necrobinder_skel_data.tres", null, ResourceLoader.CacheMode.Reuse);
        if (idleData == null)
        {
            GD.PrintErr("[JINROU] ERROR: Failed to load necrobinder_skel_data.tres");
            return;
        }

        // Set by Godot property name because the node is only typed as Node; this must happen
        // before the attachment loop below reads the skeleton.
        visuals.Set("skeleton_data_res", idleData);

        if (visuals is Node2D visuals2D)
        {
            // A scale of 0.12 shrinks the sprite to roughly one eighth; the position is in the
            // parent's space and is not affected by that scale.
            visuals2D.Scale = new Vector2(0.12f, 0.12f);
            visuals2D.Position = new Vector2(40f, -250f);
        }

        Node? roomHeadNode = visuals.GetNodeOrNull("HeadBoneNode");
        if (roomHeadNode != null && GodotObject.IsInstanceValid(roomHeadNode))
        {
            // QueueFree defers removal to the end of the frame, so the node still exists during
            // the rest of this postfix.
            roomHeadNode.QueueFree();
        }

        // Every engine call here goes by method-name string; any exception is only logged, and the
        // visuals are still returned.
        try
        {
            GodotObject? skeleton = visuals.Call("get_skeleton").As<GodotObject>();
            GodotObject? skin = skeleton?.Call("get_skin").As<GodotObject>();
            Godot.Collections.Array? slots = skeleton?.Call("get_slots").As<Godot.Collections.Array>();
            if (skeleton != null && skin != null && slots != null)
            {
                Godot.Collections.Array? attachments = skin.Call("get_attachments").As<Godot.Collections.Array>();
                if (attachments != null)
                {
                    foreach (Variant v in attachments)
                    {
                        GodotObject? entry = v.As<GodotObject>();
                        if (entry == null) continue;
                        int slotIndex = entry.Call("get_slot_index").AsInt32();
                        Variant attachment = entry.Call("get_attachment");
                        // Entries with no attachment, or with a slot index past the last slot, are
                        // skipped; for example, index 5 with 5 slots is skipped.
                        if (attachment.VariantType == Variant.Type.Nil) continue;
                        if (slotIndex >= slots.Count) continue;
                        GodotObject? slot = slots[slotIndex].As<GodotObject>();
                        slot?.Call("set_attachment", attachment);
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            GD.PrintErr("[JINROU] Error forcing attachments: ", ex.Message);
        }
    }

    /// <summary>
    /// Runs on every TreeEntered, so re-entering a tree applies the current setting to whatever
    /// viewport then holds the node.
    /// </summary>
    private static void ApplyConfiguredMsaa(Node root)
    {
        try
        {
            Viewport? viewport = root.GetViewport();
            if (viewport == null) return;

            RenderingServer.ViewportSetMsaa2D(viewport.GetViewportRid(), GetConfiguredMsaa());
        }
        catch (System.Exception ex)
        {
            GD.PrintErr("[JINROU] Failed to apply viewport MSAA: ", ex.Message);
        }
    }

    private static RenderingServer.ViewportMsaa GetConfiguredMsaa()
    {
        // A missing save manager or settings reads as 0; any value other than 2, 4 or 8, such as 0
        // or 3, disables MSAA.
        int msaa = MegaCrit.Sts2.Core.Saves.SaveManager.Instance?.SettingsSave?.Msaa ?? 0;
        return msaa switch
        {
            2 => RenderingServer.ViewportMsaa.Msaa2X,
            4 => RenderingServer.ViewportMsaa.Msaa4X,
            8 => RenderingServer.ViewportMsaa.Msaa8X,
            _ => RenderingServer.ViewportMsaa.Disabled,
        };
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// May appear several times on one assembly; the constructor discards the assembly name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        internal IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
