/*
 * Starts a looping Spine animation on the parent node once this node is ready. It plays the
 * configured AnimationName if one is set, and otherwise the one animation found in the skeleton
 * data.
 */
using System;
using Godot;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;

namespace MegaCrit.Sts2.Core.Nodes.Animation;

[GlobalClass]
public partial class NSpineAutoPlayer : Node
{
    [Export]
    public string AnimationName { get; set; } = string.Empty;

    public override void _Ready()
    {
        MegaSprite megaSprite = new MegaSprite(GetParent());
        MegaSkeleton skeleton = megaSprite.GetSkeleton();
        // A parent with no skeleton leaves nothing playing and raises no error.
        if (skeleton == null)
        {
            return;
        }

        Godot.Collections.Array<GodotObject> animations = skeleton.GetData().GetAnimations();
        if (!string.IsNullOrEmpty(AnimationName))
        {
            // Plays on track 0 and loops; the name is not checked against the animation list read
            // above.
            megaSprite.GetAnimationState().SetAnimation(AnimationName, true, 0);
            return;
        }

        // With no name set, zero animations or more than one throw instead of picking one.
        if (animations.Count != 1)
        {
            throw new InvalidOperationException($"{nameof(NSpineAutoPlayer)}'s parent's skeleton data must have exactly 1 animation. This has {animations.Count}.");
        }

        MegaAnimation megaAnimation = new MegaAnimation(animations[0]);
        megaSprite.GetAnimationState().SetAnimation(megaAnimation.GetName(), true, 0);
    }
}
