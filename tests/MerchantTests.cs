/*
 * Checks the merchant patch. Each test registers skeleton data with the given animations under a
 * path, builds a merchant from it and adds it to a new tree so its ready step runs. It then reads
 * the child SpineSprite's placement, the loop on track 0 and whether its head bone node is queued
 * for deletion.
 */
using Godot;
using MegaCrit.Sts2.Core.Nodes.Screens.Shops;

public class MerchantTests
{
    private const string NecrobinderPath = "res://animations/characters/necrobinder/necrobinder_skel_data.tres";

    private static SpineSprite Merchant(string path, params string[] animations)
    {
        var data = new SpineSkeletonDataResource(animations);
        data.TakeOverPath(path);
        var merchant = new NMerchantCharacter(data);
        new SceneTree().Root.AddChild(merchant);
        return merchant.GetNodeOrNull<SpineSprite>("SpineSprite")!;
    }

    [Theory]
    [InlineData("relaxed_loop", "relaxed_loop", "idle_loop")]
    [InlineData("idle_loop", "idle_loop")]
    public void The_necrobinder_merchant_is_placed_idles_and_loses_its_fire(string idle, params string[] animations)
    {
        var sprite = Merchant(NecrobinderPath, animations);

        Assert.Equal(new Vector2(0.15f, 0.15f), sprite.Scale);
        Assert.Equal(new Vector2(40f, -250f), sprite.Position);
        Assert.Equal((idle, true), sprite.GetAnimationState().GetCurrent(0));
        Assert.True(sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion());
    }

    [Fact]
    public void Without_either_idle_an_error_is_logged_and_nothing_plays()
    {
        SpineSprite? sprite = null;

        var errors = Mod.Errors(() => sprite = Merchant(NecrobinderPath, "die"));

        Assert.Contains("[SELROVIK] Merchant: Missing idle animations=relaxed_loop / idle_loop", errors);
        Assert.Null(sprite!.GetAnimationState().GetCurrent(0).Animation);
        // The head bone node is still removed when no idle can play.
        Assert.True(sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion());
    }

    [Fact]
    public void Other_skeletons_are_left_alone()
    {
        // The same relaxed_loop animation sits under another path here, so the patch decides by
        // the skeleton's path and not by its animations.
        var sprite = Merchant("res://animations/merchant/merchant_skel_data.tres", "relaxed_loop");

        Assert.Equal(Vector2.One, sprite.Scale);
        Assert.Null(sprite.GetAnimationState().GetCurrent(0).Animation);
        Assert.False(sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion());
    }
}
