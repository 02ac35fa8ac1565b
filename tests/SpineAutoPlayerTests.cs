/*
 * Checks the auto player node. A sprite with the given skeleton data gets an NSpineAutoPlayer
 * child. Adding the sprite to a new tree is expected to start the chosen animation looping on
 * track 0.
 */
using Godot;
using MegaCrit.Sts2.Core.Nodes.Animation;

public class SpineAutoPlayerTests
{
    private static SpineSprite Sprite(string animationName, SpineSkeletonDataResource? data)
    {
        var sprite = new SpineSprite { SkeletonDataRes = data };
        sprite.AddChild(new NSpineAutoPlayer { AnimationName = animationName });
        return sprite;
    }

    [Theory]
    [InlineData("", "idle", "idle")]
    [InlineData("attack", "attack", "idle", "attack", "hurt")]
    public void Loops_the_named_or_the_only_animation(string animationName, string played, params string[] animations)
    {
        var sprite = Sprite(animationName, new SpineSkeletonDataResource(animations));

        new SceneTree().Root.AddChild(sprite);

        Assert.Equal((played, true), sprite.GetAnimationState().GetCurrent(0));
    }

    [Fact]
    public void Several_animations_without_a_name_throw()
    {
        var sprite = Sprite("", new SpineSkeletonDataResource(["idle", "attack"]));

        var error = Assert.Throws<InvalidOperationException>(() => new SceneTree().Root.AddChild(sprite));

        // The message reports how many animations the skeleton has.
        Assert.Contains("This has 2.", error.Message);
    }

    [Fact]
    public void A_sprite_without_a_skeleton_plays_nothing()
    {
        // Without skeleton data the named animation is not played, and adding the sprite throws
        // nothing.
        var sprite = Sprite("idle", null);

        new SceneTree().Root.AddChild(sprite);

        Assert.Null(sprite.GetAnimationState().GetCurrent(0).Animation);
    }
}
