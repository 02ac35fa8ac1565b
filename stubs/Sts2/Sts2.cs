// Stand-in for the game's own classes, in the namespaces the mod names: only the members the mod,
// the example and the tests call. Scenes are built in code as the game's scenes hold them, the
// animator and spine bindings do their real work on the spine stand-in, and whatever the game
// draws or lays out on its own is left out.
using Godot;
using MegaCrit.Sts2.Core.Animation;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Nodes.Combat;
using GodotArray = Godot.Collections.Array;

namespace MegaCrit.Sts2.Core.Entities.Players
{
    using MegaCrit.Sts2.Core.Models;

    public class Player
    {
        public Player(CharacterModel character) => Character = character;

        public CharacterModel Character { get; }
    }
}

namespace MegaCrit.Sts2.Core.Models
{
    public abstract class CharacterModel
    {
        // A fresh scene instance, in no tree yet: the unique Visuals sprite with its fire node.
        public NCreatureVisuals CreateVisuals()
        {
            var sprite = new SpineSprite { Name = "Visuals" };
            sprite.AddChild(new Node2D { Name = "HeadBoneNode" });
            var visuals = new NCreatureVisuals { Name = "CreatureVisuals" };
            visuals.AddChild(sprite);
            return visuals;
        }

        // Idle, and from any state the "Dead" trigger to "die", followed by the looping "die_idle".
        public CreatureAnimator GenerateAnimator(MegaSprite controller)
        {
            var die = new AnimState("die") { NextState = new AnimState("die_idle", true) };
            var anyState = new AnimState("any");
            anyState.AddBranch("Dead", die);
            return new CreatureAnimator(new AnimState("idle_loop", true), anyState, controller);
        }
    }
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    using MegaCrit.Sts2.Core.Models;

    public class Necrobinder : CharacterModel { }

    public class Ironclad : CharacterModel { }
}

namespace MegaCrit.Sts2.Core.Animation
{
    public class AnimState
    {
        private readonly Dictionary<string, List<Branch>> _branchedStates = new();

        public AnimState(string id, bool looping = false)
        {
            Id = id;
            Looping = looping;
        }

        public string Id { get; }
        public bool Looping { get; }
        public AnimState? NextState { get; set; }

        public void AddBranch(string trigger, AnimState state)
        {
            if (!_branchedStates.TryGetValue(trigger, out var branches))
                _branchedStates[trigger] = branches = new List<Branch>();
            branches.Add(new Branch { state = state });
        }

        internal AnimState? GetBranch(string trigger) => _branchedStates.GetValueOrDefault(trigger)?.FirstOrDefault()?.state;

        private sealed class Branch
        {
            public AnimState? state;
        }
    }

    public class CreatureAnimator
    {
        private readonly AnimState _anyState;
        private readonly MegaSprite _spineController;
        private AnimState _currentState;

        public CreatureAnimator(AnimState initialState, AnimState anyState, MegaSprite spineController)
        {
            _anyState = anyState;
            _spineController = spineController;
            _currentState = initialState;
            Play(initialState);
        }

        public string CurrentStateId => _currentState.Id;

        public void SetTrigger(string trigger)
        {
            var next = _currentState.GetBranch(trigger) ?? _anyState.GetBranch(trigger);
            if (next != null)
                Play(next);
        }

        // What the engine calls when the clip on track 0 ends.
        public void OnAnimationCompleted()
        {
            if (_currentState.NextState != null)
                Play(_currentState.NextState);
        }

        private void Play(AnimState state)
        {
            _currentState = state;
            _spineController.GetAnimationState().SetAnimation(state.Id, state.Looping, 0);
        }
    }
}

namespace MegaCrit.Sts2.Core.Bindings.MegaSpine
{
    public class MegaSprite
    {
        private readonly GodotObject _sprite;

        public MegaSprite(GodotObject sprite) => _sprite = sprite;

        public MegaSkeleton? GetSkeleton()
            => _sprite.Call("get_skeleton").As<GodotObject>() is { } skeleton ? new MegaSkeleton(skeleton) : null;

        public bool HasAnimation(string name) => GetSkeleton()?.GetData().FindAnimation(name) != null;

        public MegaAnimationState GetAnimationState() => new(_sprite.Call("get_animation_state").As<GodotObject>());
    }

    public class MegaSkeleton
    {
        private readonly GodotObject _skeleton;

        public MegaSkeleton(GodotObject skeleton) => _skeleton = skeleton;

        public MegaSkeletonDataResource GetData() => new(_skeleton.Call("get_data").As<GodotObject>());
    }

    public class MegaSkeletonDataResource
    {
        private readonly GodotObject _data;

        public MegaSkeletonDataResource(GodotObject data) => _data = data;

        public Godot.Collections.Array<GodotObject> GetAnimations() => new(_data.Call("get_animations").As<GodotArray>());

        public MegaAnimation? FindAnimation(string name)
            => _data.Call("find_animation", name).As<GodotObject>() is { } animation ? new MegaAnimation(animation) : null;
    }

    public class MegaAnimation
    {
        private readonly GodotObject _animation;

        public MegaAnimation(GodotObject animation) => _animation = animation;

        public string GetName() => _animation.Call("get_name").As<string>();
    }

    public class MegaAnimationState
    {
        private readonly GodotObject _state;

        public MegaAnimationState(GodotObject state) => _state = state;

        public void SetAnimation(string name, bool loop, int trackId) => _state.Call("set_animation", name, loop, trackId);
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    using MegaCrit.Sts2.Core.Nodes.Rooms;

    public class NCreatureVisuals : Node2D { }

    public class NCombatSceneContainer : Control
    {
        public NCombatSceneContainer()
        {
            Name = "CombatSceneContainer";
            AddChild(new Control { Name = "BgContainer" });
        }

        public override void _Ready()
        {
            GetTree()!.Root.SizeChanged += OnWindowChange;
        }

        // The game lays its own scene out here; the stand-in has no layout to do.
        public void OnWindowChange() { }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    using MegaCrit.Sts2.Core.Nodes.Combat;

    public class NCombatRoom : Control
    {
        public NCombatRoom()
        {
            Name = "CombatRoom";
            AddChild(new NCombatSceneContainer());
        }

        public static NCombatRoom? Instance { get; private set; }

        public Control? Background { get; private set; }

        public override void _Ready()
        {
            Instance = this;
            SetUpBackground();
        }

        public void SetUpBackground()
        {
            Background = new Control { Name = "Background" };
            GetNodeOrNull("%BgContainer")!.AddChild(Background);
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.RestSite
{
    using MegaCrit.Sts2.Core.Entities.Players;

    public class NRestSiteCharacter : Node2D
    {
        public NRestSiteCharacter(Player player)
        {
            Name = "RestSiteCharacter";
            Player = player;
            AddChild(new Node2D { Name = "Necro" });
            var controlRoot = new Control { Name = "ControlRoot" };
            controlRoot.AddChild(new Node2D { Name = "NecroFire" });
            AddChild(controlRoot);
        }

        public Player Player { get; }

        public override void _Ready() { }

        // The game fades its own flame light here, which the stand-in does not draw.
        public void HideFlameGlow() { }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Shops
{
    public class NMerchantCharacter : Node2D
    {
        public NMerchantCharacter(SpineSkeletonDataResource skeletonData)
        {
            Name = "MerchantCharacter";
            var sprite = new SpineSprite { Name = "SpineSprite", SkeletonDataRes = skeletonData };
            sprite.AddChild(new Node2D { Name = "HeadBoneNode" });
            AddChild(sprite);
        }

        public override void _Ready() { }
    }
}

namespace MegaCrit.Sts2.Core.Saves
{
    public class SaveManager
    {
        public static SaveManager Instance { get; } = new();

        public SettingsSave SettingsSave { get; } = new();
    }

    public class SettingsSave
    {
        public int Msaa { get; set; }
    }
}
