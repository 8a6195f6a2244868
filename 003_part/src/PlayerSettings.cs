/*
 * Keeps the game's settings in one settings.ini, which Ini parses into its raw lines plus a
 * case-insensitive "section/key" map, so edits rewrite single lines and keep the other text.
 * Validate range-checks every known value and control binding, throwing InvalidDataException on
 * the first bad one. Ensure and ApplyInitialRegionDefaults either build a new file from an
 * embedded defaults resource and older single-purpose files, or patch the existing one. Each write
 * validates first and goes through a temporary file. Legacy files move to a timestamped backup
 * folder once settings.ini exists and validates.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Reflection;

internal static class PlayerSettings {
    /// <summary>
    /// Order matters: Validate treats index 0 as the keyboard profile and the other two as
    /// gamepads, and the legacy controls.ini import reads its tokens profile by profile in this
    /// order.
    /// </summary>
    internal static readonly string[] Profiles = {
        "controls.keyboard", "controls.playstation", "controls.xbox"
    };
    /// <summary>
    /// Twenty-five actions, each stored under its own key and under the same key with ".alternate"
    /// appended; this order is also the token order of the legacy controls.ini import.
    /// </summary>
    internal static readonly string[] Actions = {
        "a", "b", "x", "y", "lb", "rb", "lt", "rt", "back", "start", "l3",
        "r3", "up", "down", "left", "right", "left_stick_up",
        "left_stick_down", "left_stick_left", "left_stick_right",
        "right_stick_up", "right_stick_down", "right_stick_left",
        "right_stick_right", "fullscreen"
    };

    /// <summary>
    /// Lines keeps the text as read so ToString writes back untouched lines and comments; Values
    /// holds parsed entries under case-insensitive "section/key" names, and Set updates both.
    /// </summary>
    internal sealed class Ini {
        internal List<string> Lines = new List<string>();
        internal Dictionary<string, string> Values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

        internal Ini(string text) {
            // 1 << 20 is 1,048,576 characters, checked before any parsing.
            if (text.Length > (1 << 20))
                throw new InvalidDataException("settings.ini is too large.");
            string section = "";
            foreach (string raw in
                text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n')) {
                Lines.Add(raw);
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (section.Length == 0)
                        throw new InvalidDataException(
                            "Empty settings section.");
                    continue;
                }
                int assign = line.IndexOf('=');
                if (assign <= 0 || section.Length == 0)
                    throw new InvalidDataException(
                        "Invalid settings.ini line: " + raw);
                string key = section + "/" + line.Substring(0, assign).Trim();
                string value = line.Substring(assign + 1);
                // An inline comment starts at the first ';' or '#', so values cannot contain those
                // characters: "scale = 2 ; note" is stored as "2".
                int comment = value.IndexOfAny(new[] { ';', '#' });
                if (comment >= 0)
                    value = value.Substring(0, comment);
                if (Values.ContainsKey(key))
                    throw new InvalidDataException(
                        "Duplicate settings.ini key: " + key);
                Values.Add(key, value.Trim());
            }
        }

        /// <summary>
        /// The fallback applies only when the key is absent; a key with nothing after '=' returns
        /// an empty string.
        /// </summary>
        internal string Get(string section, string key, string fallback) {
            string value;
            return Values.TryGetValue(section + "/" + key, out value)
                    ? value : fallback;
        }

        /// <summary>
        /// Rewrites the first matching key in the first matching section and keeps any trailing
        /// comment. Otherwise it inserts after that section's last line, counting blank or comment
        /// lines, or appends a blank line, the header and the key at the end.
        /// </summary>
        internal void Set(string section, string key, string value) {
            string current = "";
            int insert = Lines.Count;
            bool found = false;
            for (int i = 0; i < Lines.Count; ++i) {
                string line = Lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    if (found) {
                        insert = i;
                        break;
                    }
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current.Equals(section,
                            StringComparison.OrdinalIgnoreCase)) {
                        found = true;
                        insert = i + 1;
                    }
                    continue;
                }
                if (!current.Equals(section,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                insert = i + 1;
                int assign = line.IndexOf('=');
                if (assign <= 0 || !line.Substring(0, assign).Trim()
                                       .Equals(key, StringComparison.OrdinalIgnoreCase))
                    continue;
                int comment = line.IndexOfAny(new[]{';','#'}, assign + 1);
                Lines[i] = key + " = " + value +
                           (comment < 0 ? "" : " " + line.Substring(comment));
                Values[section + "/" + key] = value;
                return;
            }
            if (!found) {
                Lines.Add("");
                Lines.Add("[" + section + "]");
                insert = Lines.Count;
            }
            Lines.Insert(insert, key + " = " + value);
            Values[section + "/" + key] = value;
        }
        /// <summary>
        /// Output always uses LF line endings and ends with exactly one newline, however many
        /// trailing empty lines the input had.
        /// </summary>
        public override string ToString() {
            return string.Join("\n", Lines).TrimEnd('\n') + "\n";
        }
    }

    /// <summary>
    /// Reads and parses the file anew on every call.
    /// </summary>
    internal static Ini Load(string root) {
        return new Ini(File.ReadAllText(Path.Combine(root, "settings.ini")));
    }

    internal static int Integer(string root, string section, string key, int fallback, int min, int max) {
        return Number(Load(root).Get(section, key, fallback.ToString()), min, max,
            section + "/" + key);
    }

    internal static string GetString(string root, string section, string key,
    string fallback) {
        return Load(root).Get(section, key, fallback);
    }

    /// <summary>
    /// Throws InvalidDataException naming the key when the text is not an integer or lies outside
    /// min..max, both ends inclusive.
    /// </summary>
    internal static int Number(string text, int min, int max, string key) {
        int value;
        if (!int.TryParse(text, out value) || value < min || value > max)
            throw new InvalidDataException("Invalid " + key + " in settings.ini.");
        return value;
    }

    public static int Language(Ini doc) {
        return Number(doc.Get("general", "language", "1"), 1, 6, "general/language");
    }

    public static int VoiceLanguage(Ini doc) {
        return Number(doc.Get("general", "voice_language", "-1"), -1, 1,
            "general/voice_language");
    }

    public static int FmvLanguage(Ini doc) {
        return Number(doc.Get("general", "fmv_language", "-1"), -1, 1,
            "general/fmv_language");
    }

    /// <summary>
    /// Throws on the first bad value. Every default used for an absent key passes its own check, so
    /// a sparse file is valid, and unknown keys are ignored.
    /// </summary>
    internal static void Validate(Ini doc) {
        Language(doc);
        VoiceLanguage(doc);
        FmvLanguage(doc);
        Number(doc.Get("general", "reciprocal_friendship", "0"), 0, 1,
            "reciprocal_friendship");
        Number(doc.Get("general", "autosave", "1"), 0, 1, "autosave");
        Number(doc.Get("graphics", "resolution_scale", "1"), 1, 3,
            "resolution_scale");
        Number(doc.Get("graphics", "hd_2d_textures", "0"), 0, 1,
            "hd_2d_textures");
        int fov = Number(doc.Get("camera", "fov_percent", "0"), 0, 100,
            "fov_percent");
        // A range check alone would allow 12; only steps of five pass, for example 0, 15 or 100.
        if (fov % 5 != 0)
            throw new InvalidDataException("fov_percent must be a multiple of 5.");
        int presentationFps = Number(doc.Get("video", "presentation_fps", "60"),
            0, 120, "presentation_fps");
        // Only 0, 60 or 120 pass; 90 is inside the range but still rejected.
        if (presentationFps != 0 && presentationFps != 60 && presentationFps != 120)
            throw new InvalidDataException("Invalid presentation_fps in settings.ini.");
        Number(doc.Get("video", "vsync", "0"), 0, 1, "vsync");
        Number(doc.Get("video", "fullscreen", "0"), 0, 1, "fullscreen");
        Number(doc.Get("video", "fps_counter", "0"), 0, 1, "fps_counter");
        Number(doc.Get("video", "turbo", "0"), 0, 1, "turbo");
        Number(doc.Get("prompts", "style", "0"), 0, 8, "style");
        Number(doc.Get("prompts", "hud_correction", "1"), 0, 1, "hud_correction");
        Number(doc.Get("controls", "camera_invert_y", "0"), 0, 1,
            "camera_invert_y");
        Number(doc.Get("controls", "camera_invert_x", "1"), 0, 1,
            "camera_invert_x");
        for (int p = 0; p < Profiles.Length; ++p) {
            Number(doc.Get(Profiles[p], "deadzone", "0"), 0, 50,
                "deadzone");
            foreach (string action in Actions)
                foreach (string alt in new[]{"", ".alternate"}) {
                    string value = doc.Get(Profiles[p],
                        action + alt, "0,0,1,0");
                    int[] b = value.Split(',').Select(x => Number(x,
                        int.MinValue, int.MaxValue, action)).ToArray();
                    // Four numbers, the first 0..3. A first 0 passes unchecked, as in "0,0,1,0".
                    // Otherwise the third must be 1 or -1 and the fourth 0..7. The keyboard
                    // profile needs first 1 and second 1..255 ("1,13,1,4" passes). Gamepads need
                    // first 2 with second 0..25, or first 3 with second 0..5, and a fourth of 0
                    // ("3,4,1,0" passes).
                    if (b.Length == 4 && b[0] >= 0 && b[0] <= 3
                            && (b[0] == 0 || (b[3] >= 0 && b[3] <= 7
                                && (b[2] == 1 || b[2] == -1)
                                && (p == 0 ? (b[0] == 1 && b[1] > 0 && b[1] < 256)
                                    : (((b[0] == 2 && b[1] >= 0 && b[1] < 26)
                                    || (b[0] == 3 && b[1] >= 0 && b[1] < 6))
                                    && b[3] == 0)))))
                        continue;
                    throw new InvalidDataException("Invalid control binding: "
                        + Profiles[p] + "/" + action + alt);
                }
        }
    }

    /// <summary>
    /// Creates settings.ini if absent, with no region language choice, or validates and upgrades
    /// the existing one.
    /// </summary>
    internal static void Ensure(string root) {
        EnsureInternal(root, null, 1);
    }

    internal static void ApplyInitialRegionDefaults(string root, string regionId) {
        ApplyInitialRegionDefaults(root, regionId, 1);
    }

    internal static void ApplyInitialRegionDefaults(string root, string regionId, int language) {
        // 2 is never accepted here and is written only by the jp branch, so language 2 with
        // another region becomes 1.
        int safeLanguage = language == 1 || language == 3
                || language == 4 || language == 5 || language == 6
                ? language : 1;
        string path = Path.Combine(root, "settings.ini");
        if (!File.Exists(path)) {
            EnsureInternal(root, regionId, safeLanguage);
            return;
        }
        Ini doc = Load(root);
        if (string.Equals(regionId, "jp", StringComparison.OrdinalIgnoreCase)) {
            // Returns without writing when the three values already match, so repeated calls leave
            // the file untouched.
            if (doc.Get("general", "language", "") == "2"
                    && doc.Get("general", "voice_language", "") == "1"
                    && doc.Get("general", "fmv_language", "") == "-1")
                return;
            doc.Set("general", "language", "2");
            doc.Set("general", "voice_language", "1");
            doc.Set("general", "fmv_language", "-1");
        } else {
            string languageText = safeLanguage.ToString();
            if (doc.Get("general", "language", "") == languageText)
                return;
            doc.Set("general", "language", languageText);
        }
        // Validating before the write means a file already invalid elsewhere makes this throw with
        // settings.ini unchanged.
        Validate(doc);
        // Written to a uniquely named temporary file and swapped in with File.Replace, keeping no
        // backup; the finally block deletes the temporary file if the swap failed.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, doc.ToString(), new UTF8Encoding(false));
        try {
            File.Replace(temporary, path, null);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// A null initialRegion applies no language to a new file; westernLanguage applies only for a
    /// non-jp region and only when it is not 1.
    /// </summary>
    private static void EnsureInternal(string root, string initialRegion, int westernLanguage) {
        string path = Path.Combine(root, "settings.ini");
        if (File.Exists(path)) {
            var settings = Load(root);
            // 15 lies outside the 1..3 that Validate accepts, so it becomes 1, with the previous
            // file kept in a timestamped backup folder.
            if (settings.Get("graphics", "resolution_scale", "1") == "15") {
                settings.Set("graphics", "resolution_scale", "1");
                Validate(settings);
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                string archive = Path.Combine(root, "user-data", "settings-backup",
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-scale-"
                    + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(archive);
                File.WriteAllText(temporary, settings.ToString(), new UTF8Encoding(false));
                try {
                    File.Replace(temporary, path, Path.Combine(archive, "settings.ini"));
                } finally {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            // Validation precedes the shortcut upgrade and legacy archiving, so an invalid file
            // throws before either runs.
            Validate(settings);
            UpgradeShortcuts(root, settings);
            ArchiveLegacy(root);
            return;
        }
        Ini settingsDoc;
        // New files start from the embedded SettingsDefaults.ini resource, then the legacy
        // single-purpose files override individual keys in turn.
        using (var defaults = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("SettingsDefaults.ini")) {
            if (defaults == null)
                throw new InvalidDataException(
                    "Default settings resource is missing.");
            using (var reader = new StreamReader(defaults))
                settingsDoc = new Ini(reader.ReadToEnd());
        }
        string legacyPath = Path.Combine(root, "display.ini");
        if (File.Exists(legacyPath)) {
            string value = File.ReadAllText(legacyPath).Trim();
            settingsDoc.Set("graphics", "resolution_scale",
                value == "15" ? "1" : value);
        }
        legacyPath = Path.Combine(root, "camera.ini");
        if (File.Exists(legacyPath)) {
            // A null separator array splits on whitespace and empty entries are dropped, so line
            // breaks and extra spaces between tokens do not matter.
            string[] v = File.ReadAllText(legacyPath).Split(
                default(char[]), StringSplitOptions.RemoveEmptyEntries);
            // Accepts a "DWG2_FOV_V2" header with a percent, or a lone 0 or 1 mapped to 0 or 10;
            // anything else throws before settings.ini is written, leaving the legacy files in
            // place.
            if (v.Length == 2 && v[0] == "DWG2_FOV_V2")
                settingsDoc.Set("camera", "fov_percent", v[1]);
            else if (v.Length == 1 && (v[0] == "0" || v[0] == "1"))
                settingsDoc.Set("camera", "fov_percent", v[0] == "1" ? "10" : "0");
            else throw new InvalidDataException(
                    "Invalid legacy camera.ini; original preserved.");
        }
        legacyPath = Path.Combine(root, "video.ini");
        if (File.Exists(legacyPath)) {
            string[] v = File.ReadAllText(legacyPath).Split(
                default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (v.Length != 2 || v[0] != "DWG2_VIDEO_V1")
                throw new InvalidDataException(
                    "Invalid legacy video.ini; original preserved.");
            settingsDoc.Set("video", "vsync", v[1]);
        }
        legacyPath = Path.Combine(root, "prompts.ini");
        if (File.Exists(legacyPath)) {
            string[] v = File.ReadAllText(legacyPath).Split(
                default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (v.Length != 2)
                throw new InvalidDataException(
                    "Invalid legacy prompts.ini; original preserved.");
            settingsDoc.Set("prompts", "style", v[0]);
            settingsDoc.Set("prompts", "hud_correction", v[1]);
        }
        legacyPath = Path.Combine(root, "controls.ini");
        if (File.Exists(legacyPath)) {
            string[] v = File.ReadAllText(legacyPath).Split(
                default(char[]), StringSplitOptions.RemoveEmptyEntries);
            // 605 tokens: two header tokens, then for each of three profiles one deadzone plus 25
            // actions times two bindings times four numbers (1 + 200 = 201), so 2 + 3 × 201 = 605.
            if (v.Length != 605 || v[0] != "DWG2_INPUT" || v[1] != "1")
                throw new InvalidDataException(
                    "Invalid legacy controls.ini; original preserved.");
            int index = 2;
            foreach (string profile in Profiles) {
                settingsDoc.Set(profile, "deadzone", v[index++]);
                foreach (string action in Actions)
                    foreach (string alt in new[]{"", ".alternate"}) {
                        settingsDoc.Set(profile, action + alt,
                            string.Join(",", v.Skip(index).Take(4)));
                        index += 4;
                    }
            }
        }
        // Only a newly built file gets region choices; a null region, as from Ensure, keeps the
        // defaults and imported values.
        if (string.Equals(initialRegion, "jp", StringComparison.OrdinalIgnoreCase)) {
            settingsDoc.Set("general", "language", "2");
            settingsDoc.Set("general", "voice_language", "1");
            settingsDoc.Set("general", "fmv_language", "-1");
        } else if (initialRegion != null && westernLanguage != 1)
            settingsDoc.Set("general", "language", westernLanguage.ToString());
        Validate(settingsDoc);
        // File.Move will not overwrite, so a settings.ini created since the existence check makes
        // it throw; the temporary file is then deleted and the error rethrown.
        string temporarySettings = path + "." + Process.GetCurrentProcess().Id + ".tmp";
        File.WriteAllText(temporarySettings, settingsDoc.ToString(), new UTF8Encoding(false));
        try {
            File.Move(temporarySettings, path);
        } catch {
            if (File.Exists(temporarySettings)) File.Delete(temporarySettings);
            throw;
        }
        // Legacy files are archived only after settings.ini has been written, so a failed import
        // leaves them for the next attempt.
        ArchiveLegacy(root);
    }

    /// <summary>
    /// Runs once per file: schema 2 makes later calls return at once. Bindings are compared as
    /// exact strings, so "1, 13, 1, 4" with spaces is left alone. While the schema is not yet 2,
    /// the file is rewritten even if no binding changed, with the old one kept in a backup folder.
    /// </summary>
    internal static void UpgradeShortcuts(string root, Ini doc) {
        if (doc.Get("controls", "fullscreen_shortcut_schema", "0") == "2")
            return;
        string keyboard = "controls.keyboard", playstation = "controls.playstation",
               xbox = "controls.xbox";
        // The keyboard gets an alternate only when the primary equals the listed binding and no
        // alternate is set; an absent alternate counts as unset.
        if (doc.Get(keyboard, "fullscreen", "") == "1,13,1,4"
                && doc.Get(keyboard, "fullscreen.alternate", "0,0,1,0") == "0,0,1,0")
            doc.Set(keyboard, "fullscreen.alternate", "1,122,1,0");
        // "2,20,1,0" moves to the alternate slot and "3,4,1,0" becomes the primary, but only when
        // the alternate was free.
        if (doc.Get(playstation, "fullscreen", "") == "2,20,1,0"
                && doc.Get(playstation, "fullscreen.alternate", "0,0,1,0") == "0,0,1,0") {
            doc.Set(playstation, "fullscreen", "3,4,1,0");
            doc.Set(playstation, "fullscreen.alternate", "2,20,1,0");
        }
        if (doc.Get(xbox, "fullscreen", "0,0,1,0") == "0,0,1,0")
            doc.Set(xbox, "fullscreen", "3,4,1,0");
        // ContainsKey is used because Get cannot tell an absent key from one holding its fallback.
        if (!doc.Values.ContainsKey("video/fullscreen")) doc.Set("video", "fullscreen", "0");
        doc.Set("controls", "fullscreen_shortcut_schema", "2");
        Validate(doc);
        string path = Path.Combine(root, "settings.ini");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string archive = Path.Combine(root, "user-data", "settings-backup",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-shortcuts-"
            + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(archive);
        File.WriteAllText(temporary, doc.ToString(), new UTF8Encoding(false));
        try {
            File.Replace(temporary, path, Path.Combine(archive, "settings.ini"));
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Moves any of the five legacy files into a new backup folder named by UTC time and a GUID,
    /// created only when at least one of them exists.
    /// </summary>
    internal static void ArchiveLegacy(string root) {
        string dir = Path.Combine(root, "user-data", "settings-backup",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-"
            + Guid.NewGuid().ToString("N"));
        string[] legacyFiles = {"display.ini", "camera.ini", "video.ini", "prompts.ini",
                      "controls.ini"};
        if (legacyFiles.Any(n => File.Exists(Path.Combine(root, n)))) {
            Directory.CreateDirectory(dir);
            foreach (string name in legacyFiles) {
                string path = Path.Combine(root, name);
                if (File.Exists(path)) File.Move(path, Path.Combine(dir, name));
            }
        }
    }
}
