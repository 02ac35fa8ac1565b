/*
 * Checks how the combat room fits its background to the window's shape. Each test builds a fresh
 * scene tree whose root window has the given size and adds a combat room so its ready step runs.
 * It then reads the scales left on the room, in some cases after resizing the window so the change
 * handling runs again.
 */
using Godot;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;

public class CombatBackgroundTests
{
    /// <summary>
    /// Returns the root window along with the room so that a test can resize it later.
    /// </summary>
    private static (Window Window, NCombatRoom Room) Room(int width, int height)
    {
        var tree = new SceneTree();
        tree.Root.Size = new Vector2I(width, height);
        var room = new NCombatRoom();
        tree.Root.AddChild(room);
        return (tree.Root, room);
    }

    [Fact]
    public void A_wide_window_shrinks_the_container_and_stretches_the_background()
    {
        var (_, room) = Room(2560, 1080);

        Assert.Equal(Vector2.One * 0.9f, room.GetNodeOrNull<Control>("%BgContainer")!.Scale);
        Assert.Equal(1.1745f, room.Background!.Scale.X, 0.0001f);
        Assert.Equal(1f, room.Background.Scale.Y);
    }

    [Fact]
    public void Resizing_to_16_9_resets_the_stretch()
    {
        var (window, room) = Room(2560, 1080);

        window.Size = new Vector2I(1920, 1080);

        Assert.Equal(Vector2.One, room.Background!.Scale);
    }

    [Fact]
    public void The_stretch_stops_at_1_22()
    {
        var (window, room) = Room(1920, 1080);

        // 5120 by 1440 is 32:9, twice as wide as 16:9, yet the stretch is expected to stop at
        // 1.22.
        window.Size = new Vector2I(5120, 1440);

        Assert.Equal(new Vector2(1.22f, 1f), room.Background!.Scale);
    }

    [Fact]
    public void A_zero_height_window_changes_nothing()
    {
        var (window, room) = Room(2560, 1080);
        var stretched = room.Background!.Scale;

        window.Size = new Vector2I(2560, 0);

        Assert.Equal(stretched, room.Background.Scale);
    }

    [Fact]
    public void A_container_outside_the_current_room_leaves_the_room_alone()
    {
        var (window, room) = Room(2560, 1080);
        // The room's stretch is reset first, so any change caused by the second container becoming
        // ready would show up in the last assertion.
        room.Background!.Scale = Vector2.One;
        var other = new NCombatSceneContainer();

        window.AddChild(other);

        Assert.Equal(Vector2.One * 0.9f, other.GetNodeOrNull<Control>("%BgContainer")!.Scale);
        Assert.Equal(Vector2.One, room.Background.Scale);
    }
}
