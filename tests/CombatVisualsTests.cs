/*
 * Checks the patched creation of combat visuals. A test registers skeleton data under the
 * necrobinder path, creates a character's visuals and adds them to a new tree so their ready step
 * runs. It then inspects the %Visuals sprite: its viewport MSAA, skeleton, placement, head bone
 * node and the attachment forced into each slot. Other characters and the failure cases check that
 * nothing changes and that errors reach the error stream.
 */
using Godot;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Saves;

public class CombatVisualsTests
{
    private const string SkeletonPath = "res://animations/characters/necrobinder/necrobinder_skel_data.tres";

    private static SpineSprite Created(CharacterModel character, params (int, string?)[] skin)
    {
        // The data has the one animation idle_loop, three slots and the given (slot, attachment)
        // pairs. It takes over the skeleton path, so the visuals receive it from that path.
        new SpineSkeletonDataResource(["idle_loop"], 3, skin).TakeOverPath(SkeletonPath);
        var visuals = character.CreateVisuals();
        new SceneTree().Root.AddChild(visuals);
        return visuals.GetNodeOrNull<SpineSprite>("%Visuals")!;
    }

    /// <summary>
    /// Reads every slot's attachment in slot order, giving null where a slot has none.
    /// </summary>
    private static IEnumerable<string?> Attachments(SpineSprite sprite)
        => sprite.GetSkeleton()!.GetSlots().Select(slot => slot.As<SpineSlot>().GetAttachment());

    [Fact]
    public void Necrobinder_visuals_get_the_msaa_the_skeleton_and_its_skin()
    {
        SaveManager.Instance.SettingsSave.Msaa = 4;

        var sprite = Created(new Necrobinder(), (0, "hood"), (2, "scythe"));

        Assert.Equal(RenderingServer.ViewportMsaa.Msaa4X, sprite.GetViewport()!.Msaa2D);
        Assert.Equal(SkeletonPath, sprite.SkeletonDataRes!.ResourcePath);
        Assert.Equal(new Vector2(0.12f, 0.12f), sprite.Scale);
        Assert.Equal(new Vector2(40f, -250f), sprite.Position);
        Assert.True(sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion());
        // Slot 1 was given no pair, so it stays empty between the two forced attachments.
        Assert.Equal(new[] { "hood", null, "scythe" }, Attachments(sprite));
    }

    [Theory]
    [InlineData(2, RenderingServer.ViewportMsaa.Msaa2X)]
    [InlineData(8, RenderingServer.ViewportMsaa.Msaa8X)]
    [InlineData(3, RenderingServer.ViewportMsaa.Disabled)]
    public void Msaa_follows_the_setting(int setting, RenderingServer.ViewportMsaa expected)
    {
        SaveManager.Instance.SettingsSave.Msaa = setting;
        new SpineSkeletonDataResource(["idle_loop"]).TakeOverPath(SkeletonPath);
        var tree = new SceneTree();
        // The root starts at 4x, so each case shows the setting replacing it; a setting of 3 gives
        // Disabled rather than leaving 4x in place.
        RenderingServer.ViewportSetMsaa2D(tree.Root.GetViewportRid(), RenderingServer.ViewportMsaa.Msaa4X);

        tree.Root.AddChild(new Necrobinder().CreateVisuals());

        Assert.Equal(expected, tree.Root.Msaa2D);
    }

    [Fact]
    public void Other_characters_keep_their_visuals()
    {
        SaveManager.Instance.SettingsSave.Msaa = 4;

        var sprite = Created(new Ironclad(), (0, "hood"));

        Assert.Equal(RenderingServer.ViewportMsaa.Disabled, sprite.GetViewport()!.Msaa2D);
        Assert.Null(sprite.SkeletonDataRes);
        Assert.False(sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion());
    }

    [Fact]
    public void Visuals_without_a_Visuals_node_are_logged_and_left_alone()
    {
        NCreatureVisuals? visuals = new NCreatureVisuals();

        // Calls the postfix directly with bare visuals that have no %Visuals child.
        var errors = Mod.Errors(() => PatchNecrobinderVisuals.Postfix(new Necrobinder(), ref visuals));

        Assert.Contains("[JINROU] ERROR: %Visuals node not found", errors);
    }

    [Fact]
    public void Missing_skeleton_data_is_logged_and_the_sprite_kept()
    {
        SpineSprite? sprite = null;
        // No path is taken over here, so moving the pack file away makes the skeleton load fail.
        var errors = Mod.Errors(() => Mod.WithoutFile(SkeletonPath,
            () => sprite = new Necrobinder().CreateVisuals().GetNodeOrNull<SpineSprite>("%Visuals")));

        Assert.Contains("[JINROU] ERROR: Failed to load necrobinder_skel_data.tres", errors);
        Assert.Null(sprite!.SkeletonDataRes);
        Assert.False(sprite.GetNodeOrNull("HeadBoneNode")!.IsQueuedForDeletion());
    }

    [Fact]
    public void Empty_attachments_and_slots_past_the_skeleton_are_skipped()
    {
        SpineSprite? sprite = null;

        // Slot 1 is set to robe and then to null, and the null does not clear it. Slot 5 lies past
        // the three slots and is skipped without the catch-all error. Slot 2 gets nothing and
        // reads null.
        var errors = Mod.Errors(() => sprite = Created(new Necrobinder(), (1, "robe"), (1, null), (5, "cape"), (0, "hood")));

        Assert.Equal(new[] { "hood", "robe", null }, Attachments(sprite!));
        Assert.DoesNotContain("Error forcing attachments", errors);
    }
}
