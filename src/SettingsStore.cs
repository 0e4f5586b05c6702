/*
 * Reads and writes launcher settings as indented JSON in a folder under local app data, and looks
 * up a game path from two candidate JSON files. Load and Save swallow all errors. A missing,
 * unreadable or invalid settings file yields defaults, and a failed save is dropped without
 * notice.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Resources;

namespace Launcher {
    internal sealed class LauncherSettings {
        /// <summary>
        /// These JSON names differ from the property names, so changing them stops existing
        /// settings files from mapping onto these properties.
        /// </summary>
        [JsonPropertyName("Lang")]
        public string Language { get; set; } = StringTable.GetString26();

        [JsonPropertyName("GamePath")]
        public string GamePath { get; set; } = StringTable.GetString27();

        [JsonPropertyName("Server")]
        public string Server { get; set; } = StringTable.GetString28();

        [JsonPropertyName("UpdateUrl")]
        public string UpdateManifestUrl { get; set; } = StringTable.GetString27();

        [JsonPropertyName("NewsUrl")]
        public string NewsUrl { get; set; } = StringTable.GetString27();
    }

    internal static class SettingsStore {
        public static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString32());

        private static readonly string SettingsFilePath = Path.Combine(DataDirectory, StringTable.GetString33());

        public static LauncherSettings Load() {
            try {
                if (File.Exists(SettingsFilePath))
                    return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsFilePath)) ?? new LauncherSettings();
            } catch { }
            return new LauncherSettings();
        }

        public static void Save(LauncherSettings settings) {
            try {
                // Creates the folder first so the first save works on a fresh machine.
                Directory.CreateDirectory(DataDirectory);
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            } catch { }
        }

        /// <summary>
        /// Returns the first candidate whose property is a non-blank string, or null if none is. A
        /// non-string property throws inside the try, so that candidate is skipped.
        /// </summary>
        public static string? FindGamePath() {
            var candidates = new[] { StringTable.GetString29(), StringTable.GetString30() };
            foreach (var path in candidates) {
                try {
                    if (!File.Exists(path)) continue;
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    if (doc.RootElement.TryGetProperty(StringTable.GetString31(), out var element)) {
                        var value = element.GetString();
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                } catch { }
            }
            return null;
        }
    }
}
