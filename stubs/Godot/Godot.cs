// Stand-in for the Godot 4 engine's C# API (GodotSharp), which needs the engine to run: only the
// members the mod, the game stand-in, the example and the tests call. No rendering and no frames:
// nodes keep their properties, tweens apply their final value at once, and resources come from
// the folders mounted with ProjectSettings.LoadResourcePack.
using System.Reflection;

namespace Godot
{
    public readonly record struct Vector2(float X, float Y)
    {
        public static Vector2 Zero => new(0f, 0f);
        public static Vector2 One => new(1f, 1f);
        public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
        public override string ToString() => $"({X}, {Y})";
    }

    public readonly record struct Vector2I(int X, int Y)
    {
        public override string ToString() => $"({X}, {Y})";
    }

    public readonly record struct Color(float R, float G, float B, float A = 1f)
    {
        public override string ToString() => $"({R}, {G}, {B}, {A})";
    }

    public readonly record struct Rid(ulong Id);

    public static class Mathf
    {
        public static float Remap(float value, float inFrom, float inTo, float outFrom, float outTo)
            => outFrom + (outTo - outFrom) * ((value - inFrom) / (inTo - inFrom));

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalClassAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ExportAttribute : Attribute { }

    public static class GD
    {
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

        public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
    }

    public readonly struct Variant
    {
        public enum Type { Nil, Bool, Int, Float, String, Vector2, Color, Array, Object }

        private readonly object? _value;

        internal Variant(object? value) => _value = value;

        public Type VariantType => _value switch
        {
            null => Type.Nil,
            bool => Type.Bool,
            int or long => Type.Int,
            float or double => Type.Float,
            string => Type.String,
            Godot.Vector2 => Type.Vector2,
            Godot.Color => Type.Color,
            Collections.Array => Type.Array,
            _ => Type.Object
        };

        public T As<T>() => To(typeof(T)) is T value ? value : default!;

        public int AsInt32() => As<int>();

        // Numbers convert between their types as the engine's do; anything else is handed on as it is.
        internal object? To(System.Type type)
            => _value is IConvertible && !type.IsInstanceOfType(_value) && typeof(IConvertible).IsAssignableFrom(type)
                ? Convert.ChangeType(_value, type)
                : _value;

        public override string ToString() => _value?.ToString() ?? "<null>";

        public static implicit operator Variant(bool value) => new(value);
        public static implicit operator Variant(int value) => new(value);
        public static implicit operator Variant(float value) => new(value);
        public static implicit operator Variant(string? value) => new(value);
        public static implicit operator Variant(Vector2 value) => new(value);
        public static implicit operator Variant(Color value) => new(value);
        public static implicit operator Variant(GodotObject? value) => new(value);
    }

    public readonly struct Callable
    {
        private readonly Action<Variant> _method;

        private Callable(Action<Variant> method) => _method = method;

        public static Callable From<T>(Action<T> method) => new(value => method(value.As<T>()));

        public void Call(Variant argument) => _method(argument);
    }

    public class GodotObject
    {
        private bool _freed;

        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

        /// <summary>
        /// This stub only marks the object invalid for IsInstanceValid. The engine deletes the
        /// native object at once.
        /// </summary>
        public void Free() => _freed = true;

        // The engine's snake_case names reach the C# member of the same name in PascalCase.
        public Variant Get(string property) => new(GetType().GetProperty(ToPascal(property))?.GetValue(this));

        public void Set(string property, Variant value)
        {
            var info = GetType().GetProperty(ToPascal(property));
            info?.SetValue(this, value.To(info.PropertyType));
        }

        public Variant Call(string method, params Variant[] args)
        {
            var info = GetType().GetMethod(ToPascal(method), BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMethodException(GetType().Name, method);
            var parameters = info.GetParameters();
            return new(info.Invoke(this, args.Select((arg, i) => arg.To(parameters[i].ParameterType)).ToArray()));
        }

        private static string ToPascal(string name)
            => string.Concat(name.Split('_').Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
    }

    public class Node : GodotObject
    {
        private readonly List<Node> _children = new();
        private Node? _parent;
        private SceneTree? _tree;
        private bool _readied;
        private bool _queuedForDeletion;

        public string Name { get; set; } = "";

        public event Action? TreeEntered;

        public virtual void _Ready() { }

        public void AddChild(Node child)
        {
            // There is no check for a child that already has a parent, which the engine refuses
            // with an error. Here the child is re-parented but stays in its old parent's list.
            child._parent = this;
            _children.Add(child);
            if (_tree != null)
                child.EnterTree(_tree);
        }

        // Parents enter before their children; _Ready runs once, children first.
        internal void EnterTree(SceneTree tree)
        {
            _tree = tree;
            TreeEntered?.Invoke();
            foreach (var child in _children.ToList())
                child.EnterTree(tree);
            if (_readied)
                return;
            _readied = true;
            _Ready();
        }

        public void MoveChild(Node child, int index)
        {
            _children.Remove(child);
            _children.Insert(index, child);
        }

        public Node? GetParent() => _parent;

        public Node GetChild(int index) => _children[index];

        public int GetChildCount() => _children.Count;

        public string GetPath() => (_parent == null ? "" : _parent.GetPath()) + "/" + Name;

        // Path parts are child names, ".." for the parent, or "%Name" for a descendant of that name.
        public Node? GetNodeOrNull(string path)
        {
            Node? node = this;
            foreach (var part in path.Split('/'))
            {
                // "%Name" matches the first descendant of that name, depth-first, marked unique or
                // not. The engine matches only nodes marked unique within the same owner scene.
                node = part == ".." ? node?._parent
                    : part.StartsWith('%') ? node?.FindDescendant(part[1..])
                    : node?._children.Find(child => child.Name == part);
            }
            return node;
        }

        public T? GetNodeOrNull<T>(string path) where T : class => GetNodeOrNull(path) as T;

        private Node? FindDescendant(string name)
        {
            foreach (var child in _children)
            {
                var found = child.Name == name ? child : child.FindDescendant(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        public SceneTree? GetTree() => _tree;

        public bool IsInsideTree() => _tree != null;

        public Viewport? GetViewport()
        {
            for (var node = _tree == null ? null : this; node != null; node = node._parent)
            {
                if (node is Viewport viewport)
                    return viewport;
            }
            return null;
        }

        public Tween CreateTween() => new();

        /// <summary>
        /// Only sets a flag: the node stays in its parent and in the tree. The engine frees it at
        /// the end of the frame.
        /// </summary>
        public void QueueFree() => _queuedForDeletion = true;

        public bool IsQueuedForDeletion() => _queuedForDeletion;
    }

    public class SceneTree
    {
        public SceneTree()
        {
            Root.EnterTree(this);
        }

        public Window Root { get; } = new() { Name = "root" };
    }

    public class Viewport : Node
    {
        private static readonly Dictionary<Rid, Viewport> ByRid = new();
        private static ulong _lastRid;
        private readonly Rid _rid = new(++_lastRid);
        private ViewportTexture? _texture;

        public Viewport()
        {
            ByRid[_rid] = this;
        }

        // The level RenderingServer.ViewportSetMsaa2D gave this viewport.
        public RenderingServer.ViewportMsaa Msaa2D { get; internal set; }

        public Rid GetViewportRid() => _rid;

        public ViewportTexture GetTexture() => _texture ??= new ViewportTexture();

        internal static Viewport Find(Rid rid) => ByRid[rid];
    }

    public class Window : Viewport
    {
        // The engine's default window size.
        private Vector2I _size = new(1152, 648);

        public event Action? SizeChanged;

        public Vector2I Size
        {
            get => _size;
            set
            {
                _size = value;
                SizeChanged?.Invoke();
            }
        }
    }

    public class SubViewport : Viewport
    {
        public enum UpdateMode { Always }

        public bool TransparentBg { get; set; }
        public bool Disable3D { get; set; }
        public bool HandleInputLocally { get; set; }
        public UpdateMode RenderTargetUpdateMode { get; set; }
        /// <summary>
        /// Starts at (0, 0) in this stub, where the engine's default is (512, 512).
        /// </summary>
        public Vector2I Size { get; set; }
    }

    public static class RenderingServer
    {
        public enum ViewportMsaa { Disabled, Msaa2X, Msaa4X, Msaa8X }

        public static void ViewportSetMsaa2D(Rid viewport, ViewportMsaa msaa) => Viewport.Find(viewport).Msaa2D = msaa;
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = new(1f, 1f, 1f);
        public Color SelfModulate { get; set; } = new(1f, 1f, 1f);
        public Material? Material { get; set; }
    }

    public class Node2D : CanvasItem
    {
        public Vector2 Position { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
    }

    public class Control : CanvasItem
    {
        public enum MouseFilterEnum { Ignore }

        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public MouseFilterEnum MouseFilter { get; set; }
    }

    public class TextureRect : Control
    {
        public enum ExpandModeEnum { IgnoreSize }
        public enum StretchModeEnum { Scale }

        public Texture2D? Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
    }

    public class Resource : GodotObject
    {
        private string _path = "";

        // As in the engine, a new path (an empty one too) drops the resource from the cache.
        public string ResourcePath
        {
            get => _path;
            set
            {
                ResourceLoader.Forget(this);
                _path = value;
            }
        }

        public void TakeOverPath(string path)
        {
            ResourcePath = path;
            ResourceLoader.Cache[path] = this;
        }
    }

    public class Texture2D : Resource { }

    public class ViewportTexture : Texture2D { }

    public class Shader : Resource
    {
        public string Code { get; set; } = "";
    }

    public class Material : Resource { }

    public class ShaderMaterial : Material
    {
        private readonly Dictionary<string, Variant> _parameters = new();

        public Shader? Shader { get; set; }

        public void SetShaderParameter(string param, Variant value) => _parameters[param] = value;

        public Variant GetShaderParameter(string param) => _parameters.GetValueOrDefault(param);
    }

    public static class ProjectSettings
    {
        private static readonly List<string> Packs = new();

        // A pack mounted later overrides the files of those before it.
        public static bool LoadResourcePack(string pack)
        {
            // This stub takes a folder and fails only when the folder does not exist. The engine
            // mounts a .pck or .zip file.
            if (!Directory.Exists(pack))
                return false;
            Packs.Insert(0, Path.GetFullPath(pack));
            return true;
        }

        internal static string? FindFile(string resPath)
            => Packs.Select(pack => Path.Combine(pack, resPath["res://".Length..])).FirstOrDefault(File.Exists);
    }

    public static class ResourceLoader
    {
        public enum CacheMode { Reuse }

        internal static readonly Dictionary<string, Resource> Cache = new();

        public static T? Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            if (!Cache.TryGetValue(path, out var resource))
            {
                var file = ProjectSettings.FindFile(path);
                if (file == null)
                    return null;
                // The resource is chosen by file extension alone and typeHint is ignored; the
                // engine parses the file. A .gdshader keeps its text as Code, a .png gives a blank
                // texture, and anything else gives a bare Resource.
                resource = Path.GetExtension(file) switch
                {
                    ".gdshader" => new Shader { Code = File.ReadAllText(file) },
                    ".png" => new Texture2D(),
                    _ => new Resource()
                };
                resource.TakeOverPath(path);
            }
            return resource as T;
        }

        internal static void Forget(Resource resource)
        {
            if (Cache.GetValueOrDefault(resource.ResourcePath) == resource)
                Cache.Remove(resource.ResourcePath);
        }
    }

    public class Animation : Resource
    {
        public enum TrackType { Value }
        public enum LoopModeEnum { None, Linear }

        private readonly List<(string Path, int Keys)> _tracks = new();

        public float Length { get; set; }
        public LoopModeEnum LoopMode { get; set; }

        public int AddTrack(TrackType type)
        {
            _tracks.Add(("", 0));
            return _tracks.Count - 1;
        }

        public void TrackSetPath(int track, string path) => _tracks[track] = (path, _tracks[track].Keys);

        /// <summary>
        /// Only counts keys: the time and value are dropped, unlike the engine, which stores them.
        /// </summary>
        public void TrackInsertKey(int track, double time, Variant key) => _tracks[track] = (_tracks[track].Path, _tracks[track].Keys + 1);

        public int GetTrackCount() => _tracks.Count;

        public string TrackGetPath(int track) => _tracks[track].Path;

        public int TrackGetKeyCount(int track) => _tracks[track].Keys;
    }

    public class AnimationLibrary : Resource
    {
        private readonly Dictionary<string, Animation> _animations = new();

        public void AddAnimation(string name, Animation animation) => _animations[name] = animation;

        public Animation? GetAnimation(string name) => _animations.GetValueOrDefault(name);
    }

    public class AnimationPlayer : Node
    {
        private readonly Dictionary<string, AnimationLibrary> _libraries = new();

        public string AssignedAnimation { get; set; } = "";
        public string Autoplay { get; set; } = "";
        public string CurrentAnimation { get; private set; } = "";

        public void AddAnimationLibrary(string name, AnimationLibrary library) => _libraries[name] = library;

        public AnimationLibrary? GetAnimationLibrary(string name) => _libraries.GetValueOrDefault(name);

        // Autoplay starts once the player enters the tree.
        public override void _Ready()
        {
            if (Autoplay != "")
                CurrentAnimation = Autoplay;
        }
    }

    public class Tween : GodotObject
    {
        public Tween TweenProperty(GodotObject target, string property, Variant finalValue, double duration)
        {
            // Sets the final value at once and ignores the duration. The engine animates the
            // property over that time.
            target.Set(property, finalValue);
            return this;
        }

        public Tween TweenMethod(Callable method, Variant from, Variant to, double duration)
        {
            // Calls the method once, with the end value only. The engine calls it every frame with
            // values running from the start value to the end value.
            method.Call(to);
            return this;
        }
    }
}

namespace Godot.Collections
{
    using System.Collections;

    public sealed class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items;

        public Array(IEnumerable<Variant> items) => _items = items.ToList();

        public int Count => _items.Count;

        public Variant this[int index] => _items[index];

        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        public Array(Array items) => _items = items.Select(item => item.As<T>()).ToList();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
