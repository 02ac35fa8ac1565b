using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MegaCrit.Sts2.Core.Animation;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;

// For Necrobinder animators whose skeleton has a "die_idle" clip, detach the "die" state's
// follow-up to "die_idle" and remember the animator, so the switch to the looping death idle
// is driven by PatchNecrobinderDeathIdleOnCompleted instead. Other characters are untouched.
[HarmonyPatch(typeof(CharacterModel), "GenerateAnimator")]
public static class PatchNecrobinderDeathIdle
{
    private const string DeathTrigger = "Dead";
    private const string DeathAnimation = "die";
    private const string DeathIdleAnimation = "die_idle";

    /// <summary>
    /// Keys are held weakly, so an animator the game drops can still be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<CreatureAnimator, object> TrackedAnimators = new();

    /// <summary>
    /// Looked up by name; if a field is absent the lookup is null, and the null-conditional reads
    /// below turn the patch into a no-op.
    /// </summary>
    private static readonly FieldInfo AnyStateField =
        AccessTools.Field(typeof(CreatureAnimator), "_anyState");

    internal static readonly FieldInfo CurrentStateField =
        AccessTools.Field(typeof(CreatureAnimator), "_currentState");

    internal static readonly FieldInfo SpineControllerField =
        AccessTools.Field(typeof(CreatureAnimator), "_spineController");

    private static readonly FieldInfo BranchedStatesField =
        AccessTools.Field(typeof(AnimState), "_branchedStates");

    [HarmonyPostfix]
    public static void Postfix(CharacterModel __instance, CreatureAnimator __result)
    {
        if (__instance is not Necrobinder || __result == null) return;
        if (SpineControllerField?.GetValue(__result) is not MegaSprite megaSprite) return;
        // Skeletons without "die_idle" keep their normal chain and are not tracked, so the
        // completion patch ignores them.
        if (!megaSprite.HasAnimation(DeathIdleAnimation)) return;

        // Clear the "die" -> "die_idle" link on every "die" state reached through the
        // "Dead" branch of the any-state.
        foreach (var state in EnumerateDeathStates(__result))
        {
            // Only a follow-up that is "die_idle" is cleared; any other next state is left alone.
            if (state.NextState?.Id == DeathIdleAnimation)
                state.NextState = null;
        }

        // Tracking happens after the link is cleared, so every tracked animator relies on the
        // completion patch to enter the death idle.
        TrackedAnimators.AddOrUpdate(__result, DeathIdleAnimation);
    }

    // Walk the any-state's "Dead" branch targets and yield those that are the "die" state.
    // An animator without that branch yields nothing.
    private static IEnumerable<AnimState> EnumerateDeathStates(CreatureAnimator animator)
    {
        var anyState = AnyStateField?.GetValue(animator) as AnimState;
        var branches = BranchedStatesField?.GetValue(anyState) as IDictionary;
        if (branches == null || !branches.Contains(DeathTrigger))
            yield break;

        // Branch entries are read generically through their "state" field; entries that
        // can't be interpreted are skipped.
        if (branches[DeathTrigger] is not IList list)
            yield break;

        foreach (var element in list)
        {
            if (element == null) continue;
            var elementType = element.GetType();
            // The branch element type is not referenced directly, so its "state" field is found by
            // reflection on each element.
            var stateField = elementType.GetField("state", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (stateField == null) continue;
            if (stateField.GetValue(element) is not AnimState state) continue;
            if (state.Id == DeathAnimation)
                yield return state;
        }
    }

    internal static bool IsTracked(CreatureAnimator animator) => TrackedAnimators.TryGetValue(animator, out _);
}

// After the animator handles a completed clip, a tracked animator that is still in the "die"
// state switches its spine track to the looping "die_idle" clip and records that as its
// current state.
[HarmonyPatch(typeof(CreatureAnimator), "OnAnimationCompleted")]
public static class PatchNecrobinderDeathIdleOnCompleted
{
    private const string DeathAnimation = "die";
    private const string DeathIdleAnimation = "die_idle";

    [HarmonyPostfix]
    public static void Postfix(CreatureAnimator __instance)
    {
        // The cheap table lookup runs first, so untracked animators skip all reflection.
        if (!PatchNecrobinderDeathIdle.IsTracked(__instance)) return;
        if (PatchNecrobinderDeathIdle.CurrentStateField?.GetValue(__instance) is not AnimState current) return;
        // This runs after the original handler, so it only acts when the animator is still on
        // "die" once that clip has completed.
        if (current.Id != DeathAnimation) return;
        if (PatchNecrobinderDeathIdle.SpineControllerField?.GetValue(__instance) is not MegaSprite megaSprite) return;
        if (!megaSprite.HasAnimation(DeathIdleAnimation)) return;

        // Track 0 with looping on, so the pose repeats until something else changes the animation.
        megaSprite.GetAnimationState().SetAnimation(DeathIdleAnimation, true, 0);
        // Recording "die_idle" as the current state stops later completions from re-entering this
        // switch, because the id no longer equals "die".
        PatchNecrobinderDeathIdle.CurrentStateField?.SetValue(__instance, new AnimState(DeathIdleAnimation, true));
    }
}
