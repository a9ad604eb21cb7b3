// Stand-in for the Godot engine: GD (printing, random numbers, resource loading) and ResourceLoader.
// Loading goes to the files under res:// (the folder BriviNoGame/); a missing file gives null, as in the engine.
namespace Godot;

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(Str)));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushError(params object[] what) => PushError(string.Concat(what.Select(Str)));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => PushWarning(string.Concat(what.Select(Str)));

    static string Str(object? o) => o is Variant v ? v.AsString() : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>A float in [0, 1).</summary>
    public static float Randf() => Random.Shared.NextSingle();
    public static uint Randi() => (uint)Random.Shared.NextInt64(0, 1L << 32);
    /// <summary>An int in [from, to], both ends included.</summary>
    public static int RandRange(int from, int to) => from <= to ? Random.Shared.Next(from, to + 1) : Random.Shared.Next(to, from + 1);
    public static double RandRange(double from, double to) => from + Random.Shared.NextDouble() * (to - from);
    public static void Randomize() { }

    public static Resource Load(string path) => Load<Resource>(path);

    /// <summary>
    /// Null when the file is missing (the engine prints an error and returns null too). For a file that exists:
    /// an image gives an ImageTexture, a shader file a Shader holding its code, anything else a fresh
    /// <typeparamref name="T"/> when it can be made; otherwise null.
    /// </summary>
    public static T Load<T>(string path) where T : class
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
            return null!;
        }
        var ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext is ".png" or ".jpg" or ".jpeg" or ".webp" && typeof(T).IsAssignableFrom(typeof(ImageTexture)))
            return (Image.LoadFromFile(file) is { } img ? ImageTexture.CreateFromImage(img) as T : null)!;
        if (typeof(T).IsAbstract || typeof(T).GetConstructor(Type.EmptyTypes) is null) return null!;
        var res = Activator.CreateInstance<T>();
        if (ext is ".gdshader" or ".shader" && typeof(T).GetProperty("Code") is { CanWrite: true } code)
            code.SetValue(res, File.ReadAllText(file));
        return res;
    }
}

public static class ResourceLoader
{
    /// <summary>True when the file behind the res:// or user:// path exists.</summary>
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));
}
