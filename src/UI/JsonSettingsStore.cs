using System.IO;
using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.UI;

/// <summary>
/// Keeps the settings in settings.json under the user's application data folder
/// (SmartSlopeGenerator\settings.json), the file users are told to edit.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static string SettingsPath => Path.Combine(AppDataFolder, "SmartSlopeGenerator", "settings.json");

    /// <summary>The user's application data folder, named even before it exists.</summary>
    internal static string AppDataFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The saved settings, or null when there is no file or it cannot be read.</summary>
    public T Load<T>() where T : class => (SettingsMigration.TryRead(SettingsPath) as T)!;

    public void Save<T>(T settings) where T : class
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, SlopeSettingsSerializer.ToJson((SlopeSettings)(object)settings));
    }
}

/// <summary>Reads the settings an earlier build saved under the Draw_Slopes folder.</summary>
public static class SettingsMigration
{
    /// <summary>The legacy settings (LayerName and StrokeColor kept for Normalize), or null.</summary>
    public static SlopeSettings? TryMigrateLegacy() =>
        TryRead(Path.Combine(JsonSettingsStore.AppDataFolder, "Draw_Slopes", "settings.json"));

    internal static SlopeSettings? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? SlopeSettingsSerializer.FromJson(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
        {
            return null;
        }
    }
}
