/*
 * Adjusts the shop merchant character when its skeleton resource path names the Necrobinder. It
 * shrinks and moves the Spine node, starts a looping idle clip with a fallback, and frees the
 * node's HeadBoneNode child. It runs as a Harmony finalizer on _Ready, so it runs even when _Ready
 * throws.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Nodes.Screens.Shops;
using Godot;

/// <summary>
/// Resize and reposition the Necrobinder shop skeleton, play its idle animation
/// and remove the fire VFX node.
/// </summary>
[HarmonyPatch(typeof(NMerchantCharacter), "_Ready")]
public static class PatchNecrobinderMerchant
{
    private const string MerchantIdleAnimation = "relaxed_loop";
    private const string FallbackIdleAnimation = "idle_loop";

    [HarmonyFinalizer]
    public static Exception Finalizer(NMerchantCharacter __instance, Exception __exception)
    {
        // Every path returns __exception unchanged, so an exception from the original _Ready is
        // still passed on, and errors here are only logged.
        try
        {
            var spineNode = __instance.GetNodeOrNull("SpineSprite");
            if (spineNode == null || !GodotObject.IsInstanceValid(spineNode))
                return __exception;

            // Check if this is Necrobinder by examining the skeleton resource path
            var skeletonRes = spineNode.Get("skeleton_data_res").As<Resource>();
            // This is a case-sensitive substring match on the resource path; any other skeleton is
            // left as the game set it up.
            if (skeletonRes == null || !skeletonRes.ResourcePath.Contains("necrobinder"))
                return __exception;

            GD.Print("[SELROVIK] Merchant Finalizer: Necrobinder detected");

            // Scale down and reposition the skeleton
            var skeleton2D = spineNode as Node2D;
            if (skeleton2D != null)
            {
                skeleton2D.Scale = new Vector2(0.15f, 0.15f);
                skeleton2D.Position = new Vector2(40f, -250f);
                GD.Print($"[SELROVIK] Merchant: Applied scale={skeleton2D.Scale} position={skeleton2D.Position}");
            }

            // Trigger idle animation (relaxed_loop), fall back to idle_loop if missing
            var megaSpine = new MegaSprite(spineNode);
            // relaxed_loop is preferred. If it is absent, idle_loop is tried, and if both are
            // absent nothing is played and the error is logged.
            var idleAnimation = megaSpine.HasAnimation(MerchantIdleAnimation)
                ? MerchantIdleAnimation
                : FallbackIdleAnimation;
            if (megaSpine.HasAnimation(idleAnimation))
            {
                megaSpine.GetAnimationState().SetAnimation(idleAnimation, true, 0);
                GD.Print($"[SELROVIK] Merchant: Playing idle animation={idleAnimation}");
            }
            else
            {
                GD.PrintErr($"[SELROVIK] Merchant: Missing idle animations={MerchantIdleAnimation} / {FallbackIdleAnimation}");
            }

            // Remove fire VFX node
            var headBone = spineNode.GetNodeOrNull("HeadBoneNode");
            if (headBone != null && GodotObject.IsInstanceValid(headBone))
            {
                GD.Print("[SELROVIK] Merchant: Removing fire VFX node");
                // QueueFree deletes the node at the end of the frame instead of right away.
                headBone.QueueFree();
            }
            else
            {
                GD.Print("[SELROVIK] Merchant: HeadBoneNode not found");
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[SELROVIK] Merchant patch error: {ex.Message}");
        }
        return __exception;
    }
}
