// Stand-in for the MelonLoader mod loader: the mod base class, the logger and the preferences, which
// are kept in UserData/MelonPreferences.cfg under the working directory, one TOML table a category.
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

public abstract class MelonMod
{
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
}

public static class MelonLogger
{
    public static void Msg(string txt) => Console.WriteLine(txt);
    public static void Warning(string txt) => Console.WriteLine($"[Warning] {txt}");
}

public static class MelonPreferences
{
    internal static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");

    internal static TomlDocument Load() =>
        File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();

    public static MelonPreferences_Category CreateCategory(string identifier, string display_name) => new(identifier);
}

public class MelonPreferences_Category
{
    private readonly string _identifier;
    private readonly TomlTable? _saved;
    private readonly Dictionary<string, Func<TomlValue>> _entries = new();

    internal MelonPreferences_Category(string identifier)
    {
        _identifier = identifier;
        _saved = MelonPreferences.Load().TryGetValue(identifier, out var table) ? table as TomlTable : null;
    }

    /// <summary>Starts from the value saved in the file when there is one, else from the default.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null, string? description = null)
    {
        var entry = new MelonPreferences_Entry<T> { Value = default_value };
        if (_saved != null && _saved.TryGetValue(identifier, out var saved))
            entry.Value = TomletMain.To<T>(saved);
        _entries[identifier] = () => TomletMain.ValueFrom(entry.Value!);
        return entry;
    }

    /// <summary>Writes this category's table into the file; the other tables stay as they are.</summary>
    public void SaveToFile(bool printmsg = true)
    {
        var document = MelonPreferences.Load();
        var table = new TomlTable();
        foreach (var (identifier, value) in _entries) table.PutValue(identifier, value());
        document.PutValue(_identifier, table);
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
        File.WriteAllText(MelonPreferences.FilePath, document.SerializedValue);
        if (printmsg) MelonLogger.Msg($"Saved {MelonPreferences.FilePath}");
    }
}

public class MelonPreferences_Entry<T>
{
    public T Value { get; set; } = default!;
}
