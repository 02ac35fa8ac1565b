// Stand-in for the spine runtime's engine classes (spine-godot), which the game reaches only
// through GodotObject.Call. Skeleton data holds the animations, slot count and skin entries the
// example or a test gives it; the art itself is a blank placeholder and nothing is drawn.
using Godot;
using GodotArray = Godot.Collections.Array;

public class SpineSprite : Node2D
{
    private SpineSkeletonDataResource? _skeletonDataRes;
    private SpineSkeleton? _skeleton;
    private readonly SpineAnimationState _animationState = new();

    // New skeleton data builds a new skeleton, with its slots empty.
    public SpineSkeletonDataResource? SkeletonDataRes
    {
        get => _skeletonDataRes;
        set
        {
            _skeletonDataRes = value;
            _skeleton = value == null ? null : new SpineSkeleton(value);
        }
    }

    public SpineSkeleton? GetSkeleton() => _skeleton;

    public SpineAnimationState GetAnimationState() => _animationState;
}

public class SpineSkeletonDataResource : Resource
{
    private readonly string[] _animations;

    public SpineSkeletonDataResource(string[] animations, int slotCount = 0, params (int Slot, string? Attachment)[] skin)
    {
        _animations = animations;
        SlotCount = slotCount;
        Skin = skin;
    }

    internal int SlotCount { get; }
    internal (int Slot, string? Attachment)[] Skin { get; }

    public GodotArray GetAnimations() => new(_animations.Select(name => (Variant)new SpineAnimation(name)));

    public SpineAnimation? FindAnimation(string name) => _animations.Contains(name) ? new SpineAnimation(name) : null;
}

public class SpineSkeleton : GodotObject
{
    private readonly SpineSkeletonDataResource _data;
    private readonly SpineSlot[] _slots;

    internal SpineSkeleton(SpineSkeletonDataResource data)
    {
        _data = data;
        _slots = Enumerable.Range(0, data.SlotCount).Select(_ => new SpineSlot()).ToArray();
    }

    public SpineSkeletonDataResource GetData() => _data;

    public SpineSkin GetSkin() => new(_data.Skin);

    public GodotArray GetSlots() => new(_slots.Select(slot => (Variant)slot));
}

public class SpineSkin : GodotObject
{
    private readonly (int Slot, string? Attachment)[] _entries;

    internal SpineSkin((int Slot, string? Attachment)[] entries) => _entries = entries;

    public GodotArray GetAttachments() => new(_entries.Select(entry => (Variant)new SpineSkinEntry(entry.Slot, entry.Attachment)));
}

public class SpineSkinEntry : GodotObject
{
    private readonly int _slotIndex;
    private readonly string? _attachment;

    internal SpineSkinEntry(int slotIndex, string? attachment)
    {
        _slotIndex = slotIndex;
        _attachment = attachment;
    }

    public int GetSlotIndex() => _slotIndex;

    public string? GetAttachment() => _attachment;
}

public class SpineSlot : GodotObject
{
    private string? _attachment;

    public string? GetAttachment() => _attachment;

    public void SetAttachment(string? attachment) => _attachment = attachment;
}

public class SpineAnimation : GodotObject
{
    private readonly string _name;

    internal SpineAnimation(string name) => _name = name;

    public string GetName() => _name;
}

public class SpineAnimationState : GodotObject
{
    private readonly Dictionary<int, (string Animation, bool Loop)> _tracks = new();

    public void SetAnimation(string animationName, bool loop, int trackId) => _tracks[trackId] = (animationName, loop);

    // What the track plays and whether it loops; (null, false) for a track that plays nothing.
    public (string Animation, bool Loop) GetCurrent(int trackId) => _tracks.GetValueOrDefault(trackId);
}
