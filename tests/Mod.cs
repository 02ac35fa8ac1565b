using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using HarmonyLib;

// The patches, the loaded resources and the game's singletons are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Does the game loader's part once: mounts a copy of the mod's pack, which a test may take a file
// from, and applies the patches under the manifest's id.
internal static class Mod
{
    private static readonly string Pack = Path.Combine(Path.GetTempPath(), "NecrobinderSkin-" + Guid.NewGuid().ToString("N"));

    public static Harmony Harmony { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Load()
    {
        var modFolder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(modFolder.FullName, "NecrobinderSkin.json")))
            modFolder = modFolder.Parent!;
        foreach (var file in new[] { "shaders", "animations" }.SelectMany(dir => Directory.GetFiles(Path.Combine(modFolder.FullName, dir), "*", SearchOption.AllDirectories)))
        {
            var copy = Path.Combine(Pack, Path.GetRelativePath(modFolder.FullName, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Pack, true);
        ProjectSettings.LoadResourcePack(Pack);
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(modFolder.FullName, "NecrobinderSkin.json"))).RootElement;
        Harmony = new Harmony(manifest.GetProperty("author").GetString() + "." + manifest.GetProperty("id").GetString());
        Harmony.PatchAll(typeof(PatchNecrobinderRestSite).Assembly);
    }

    // Runs the test with the pack's file gone and its loaded resource dropped from the cache.
    public static void WithoutFile(string resPath, Action test)
    {
        if (ResourceLoader.Load<Resource>(resPath) is { } loaded)
            loaded.ResourcePath = "";
        var file = Path.Combine(Pack, resPath["res://".Length..]);
        File.Move(file, file + ".off");
        try
        {
            test();
        }
        finally
        {
            File.Move(file + ".off", file);
        }
    }

    public static string Errors(Action test)
    {
        var errors = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(errors);
        try
        {
            test();
        }
        finally
        {
            Console.SetError(stderr);
        }
        return errors.ToString();
    }
}
