/*
 * Loads, validates, migrates and saves one settings.ini under a root folder. Ini keeps every raw
 * line so that Set can edit values in place and ToString can write the file back with its comments
 * and layout, while Values holds the parsed pairs for lookups. Ensure is the entry point: it
 * either repairs and upgrades an existing file, or builds a new one from embedded defaults merged
 * with older per-topic files. Each path runs Validate before writing, writes to a temporary file
 * that then replaces or becomes settings.ini, and moves superseded files into timestamped folders
 * under user-data/settings-backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal static class PlayerSettings
{
    /// <summary>
    /// Order matters: Validate treats index 0 as the keyboard profile, and legacy controls.ini is
    /// read profile by profile in this order.
    /// </summary>
    internal static readonly string[] Profiles = { "controls.keyboard", "controls.playstation", "controls.xbox" };
    /// <summary>
    /// Its 25 entries, each with a primary and an ".alternate" binding, fix the layout of legacy
    /// controls.ini.
    /// </summary>
    internal static readonly string[] Actions = { "a", "b", "x", "y", "lb", "rb", "lt", "rt", "back", "start", "l3", "r3", "up", "down", "left", "right", "left_stick_up", "left_stick_down", "left_stick_left", "left_stick_right", "right_stick_up", "right_stick_down", "right_stick_left", "right_stick_right", "fullscreen" };

    internal sealed class Ini
    {
        internal List<string> Lines = new List<string>();
        /// <summary>
        /// Keys are stored as "section/key" and match case-insensitively in both parts.
        /// </summary>
        internal Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal Ini(string text)
        {
            // Text over 1,048,576 characters is rejected before any parsing.
            if (text.Length > 1048576) throw new InvalidDataException("settings.ini is too large.");
            string section = "";
            // A leading BOM is dropped and CRLF is normalised, so each element is one line.
            foreach (string raw in text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n'))
            {
                // Every raw line, including blanks and comments, is kept before any check so that
                // ToString reproduces the file.
                Lines.Add(raw);
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (section.Length == 0) throw new InvalidDataException("Empty settings section.");
                    continue;
                }
                int equals = line.IndexOf('=');
                // A line with no '=', or with '=' first as in "=5", or any key before the first
                // section header, makes the whole file invalid.
                if (equals <= 0 || section.Length == 0) throw new InvalidDataException("Invalid settings.ini line: " + raw);
                string key = section + "/" + line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1);
                // Inline comments are cut off, so "scale = 2 ; note" stores "2"; a value can never
                // contain ';' or '#'.
                int comment = value.IndexOfAny(new[] { ';', '#' });
                if (comment >= 0) value = value.Substring(0, comment);
                // Because matching ignores case, "Vsync" and "vsync" in one section count as
                // duplicates.
                if (Values.ContainsKey(key)) throw new InvalidDataException("Duplicate settings.ini key: " + key);
                Values.Add(key, value.Trim());
            }
        }
        internal string Get(string section, string key, string fallback)
        {
            string value;
            // The fallback is used only when the key is absent; a present but empty value returns
            // "".
            return Values.TryGetValue(section + "/" + key, out value) ? value : fallback;
        }
        /// <summary>
        /// Edits Lines in place: it rewrites the key's existing line in the section, inserts it
        /// after the section's last line, or appends a new section, and keeps Values in step.
        /// </summary>
        internal void Set(string section, string key, string value)
        {
            string current = "";
            int insert = Lines.Count;
            bool found = false;
            for (int i = 0; i < Lines.Count; i++)
            {
                string trim = Lines[i].Trim();
                if (trim.StartsWith("[") && trim.EndsWith("]"))
                {
                    // Once inside the target section, the next header ends it, and the new key
                    // goes just before that header.
                    if (found) { insert = i; break; }
                    current = trim.Substring(1, trim.Length - 2).Trim();
                    if (current.Equals(section, StringComparison.OrdinalIgnoreCase)) { found = true; insert = i + 1; }
                    continue;
                }
                if (current.Equals(section, StringComparison.OrdinalIgnoreCase))
                {
                    // Advances past every line of the section, comments and blanks included.
                    insert = i + 1;
                    int equals = trim.IndexOf('=');
                    if (equals <= 0 || !trim.Substring(0, equals).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                    int comment = trim.IndexOfAny(new[] { ';', '#' }, equals + 1);
                    // A trailing comment survives: setting vsync to 1 on "vsync = 0 ; x" gives
                    // "vsync = 1 ; x".
                    Lines[i] = key + " = " + value + (comment < 0 ? "" : " " + trim.Substring(comment));
                    Values[section + "/" + key] = value;
                    return;
                }
            }
            // A missing section is appended after a blank separator line, and the key goes
            // directly under its header.
            if (!found) { Lines.Add(""); Lines.Add("[" + section + "]"); insert = Lines.Count; }
            Lines.Insert(insert, key + " = " + value);
            Values[section + "/" + key] = value;
        }
        /// <summary>
        /// Always ends with exactly one newline, however many blank lines trail.
        /// </summary>
        public override string ToString() { return string.Join("\n", Lines).TrimEnd('\n') + "\n"; }
    }
    /// <summary>
    /// Bounds are inclusive; key only labels the error message.
    /// </summary>
    internal static int Number(string text, int min, int max, string key)
    {
        int value;
        if (!int.TryParse(text, out value) || value < min || value > max) throw new InvalidDataException("Invalid " + key + " in settings.ini.");
        return value;
    }
    internal static Ini Load(string root) { return new Ini(File.ReadAllText(Path.Combine(root, "settings.ini"))); }
    /// <summary>
    /// Each call reads and parses the file again, and the fallback also passes through Number, so
    /// it must lie within min..max.
    /// </summary>
    internal static int Integer(string root, string section, string key, int fallback, int min, int max) { return Number(Load(root).Get(section, key, fallback.ToString()), min, max, section + "/" + key); }
    internal static string GetString(string root, string section, string key, string fallback) { return Load(root).Get(section, key, fallback); }
    public static int Language(Ini doc)
    {
        int value = Number(doc.Get("general", "language", "1"), 1, 6, "general/language");
        // 2 passes the 1..6 range check but is rejected here.
        if (value != 1 && value != 3 && value != 4 && value != 5 && value != 6) throw new InvalidDataException("Invalid general/language in settings.ini.");
        return value;
    }
    internal static void Validate(Ini doc)
    {
        Language(doc);
        Number(doc.Get("graphics", "resolution_scale", "1"), 1, 3, "resolution_scale");
        // Accepts 0, 5, ... 100: 35 passes, 37 throws.
        int fov = Number(doc.Get("camera", "fov_percent", "0"), 0, 100, "fov_percent");
        if (fov % 5 != 0) throw new InvalidDataException("fov_percent must be a multiple of 5.");
        int presentation = Number(doc.Get("video", "presentation_fps", "60"), 0, 120, "presentation_fps");
        if (presentation != 0 && presentation != 60 && presentation != 120) throw new InvalidDataException("Invalid presentation_fps in settings.ini.");
        Number(doc.Get("video", "vsync", "0"), 0, 1, "vsync");
        Number(doc.Get("video", "fullscreen", "0"), 0, 1, "fullscreen");
        Number(doc.Get("video", "fps_counter", "0"), 0, 1, "fps_counter");
        Number(doc.Get("video", "turbo", "0"), 0, 1, "turbo");
        Number(doc.Get("prompts", "style", "0"), 0, 8, "style");
        Number(doc.Get("prompts", "hud_correction", "1"), 0, 1, "hud_correction");
        for (int p = 0; p < Profiles.Length; p++)
        {
            Number(doc.Get(Profiles[p], "deadzone", "0"), 0, 50, "deadzone");
            foreach (string action in Actions)
            foreach (string suffix in new[] { "", ".alternate" })
            {
                // A missing binding counts as unbound, "0,0,1,0".
                string text = doc.Get(Profiles[p], action + suffix, "0,0,1,0");
                // Any non-integer field throws, naming the action.
                int[] part = text.Split(',').Select(x => Number(x, int.MinValue, int.MaxValue, action)).ToArray();
                // A binding needs four fields with a kind of 0 to 3; kind 0 skips all further
                // checks. Otherwise the last field must be 0 to 7 and the third 1 or -1. On the
                // keyboard the kind must be 1 with a second field of 1 to 255. On the other
                // profiles the kind must be 2 with 0 to 25 or 3 with 0 to 5, and the last field
                // must be 0.
                if (part.Length != 4 || part[0] < 0 || part[0] > 3 ||
                    (part[0] != 0 && (part[3] < 0 || part[3] > 7 || (part[2] != 1 && part[2] != -1) ||
                    (p == 0 ? (part[0] != 1 || part[1] <= 0 || part[1] >= 256)
                     : (part[0] != 2 || part[1] < 0 || part[1] >= 26) && (part[0] != 3 || part[1] < 0 || part[1] >= 6) || part[3] != 0)))) throw new InvalidDataException("Invalid control binding: " + Profiles[p] + "/" + action + suffix);
            }
        }
    }
    internal static void Ensure(string root)
    {
        string path = Path.Combine(root, "settings.ini");
        if (File.Exists(path))
        {
            Ini current = Load(root);
            // Only the exact value "15" is repaired to "1", with the old file kept as a backup.
            if (current.Get("graphics", "resolution_scale", "1") == "15")
            {
                current.Set("graphics", "resolution_scale", "1");
                Validate(current);
                string replacementCandidate = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                string replacementBackup = Path.Combine(root, "user-data", "settings-backup", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-scale-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(replacementBackup);
                File.WriteAllText(replacementCandidate, current.ToString(), new System.Text.UTF8Encoding(false));
                // File.Replace moves the old settings.ini into the backup folder; if it throws,
                // finally removes the leftover temporary file.
                try { File.Replace(replacementCandidate, path, Path.Combine(replacementBackup, "settings.ini")); }
                finally { if (File.Exists(replacementCandidate)) File.Delete(replacementCandidate); }
            }
            // Runs on every existing file, repaired or not, so an invalid file throws before the
            // shortcut upgrade writes anything.
            Validate(current);
            UpgradeShortcuts(root, current);
            ArchiveLegacy(root);
            return;
        }
        Ini ini;
        using (var defaults = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SettingsDefaults.ini"))
        using (var reader = new StreamReader(defaults ?? throw new InvalidDataException("Default settings resource is missing."))) ini = new Ini(reader.ReadToEnd());
        string f = Path.Combine(root, "display.ini");
        // The legacy text is copied raw, apart from "15"; Validate below checks it.
        if (File.Exists(f)) { string v = File.ReadAllText(f).Trim(); ini.Set("graphics", "resolution_scale", v == "15" ? "1" : v); }
        f = Path.Combine(root, "camera.ini");
        // Accepts either a tagged form carrying a percent, or a bare 0/1 switch mapped to 0 or 10
        // percent.
        if (File.Exists(f)) { string[] v = File.ReadAllText(f).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); if (v.Length == 2 && v[0] == "DWG2_FOV_V2") ini.Set("camera", "fov_percent", v[1]); else if (v.Length == 1 && (v[0] == "0" || v[0] == "1")) ini.Set("camera", "fov_percent", v[0] == "1" ? "10" : "0"); else throw new InvalidDataException("Invalid legacy camera.ini; original preserved."); }
        f = Path.Combine(root, "video.ini");
        if (File.Exists(f)) { string[] v = File.ReadAllText(f).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); if (v.Length != 2 || v[0] != "DWG2_VIDEO_V1") throw new InvalidDataException("Invalid legacy video.ini; original preserved."); ini.Set("video", "vsync", v[1]); }
        f = Path.Combine(root, "prompts.ini");
        if (File.Exists(f)) { string[] v = File.ReadAllText(f).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); if (v.Length != 2) throw new InvalidDataException("Invalid legacy prompts.ini; original preserved."); ini.Set("prompts", "style", v[0]); ini.Set("prompts", "hud_correction", v[1]); }
        f = Path.Combine(root, "controls.ini");
        // Expects 2 header tokens plus, per profile, 1 deadzone and 25 actions × 2 bindings × 4
        // fields: 2 + 3 × 201 = 605.
        if (File.Exists(f)) { string[] parts = File.ReadAllText(f).Split((char[])null, StringSplitOptions.RemoveEmptyEntries); if (parts.Length != 605 || parts[0] != "DWG2_INPUT" || parts[1] != "1") throw new InvalidDataException("Invalid legacy controls.ini; original preserved."); int at = 2; foreach (string profile in Profiles) { ini.Set(profile, "deadzone", parts[at++]); foreach (string action in Actions) foreach (string suffix in new[] { "", ".alternate" }) { ini.Set(profile, action + suffix, string.Join(",", parts.Skip(at).Take(4))); at += 4; } } }
        Validate(ini);
        // File.Move fails if settings.ini already exists; the temporary file is then removed and
        // the error rethrown.
        string temp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
        File.WriteAllText(temp, ini.ToString(), new System.Text.UTF8Encoding(false));
        try { File.Move(temp, path); } catch { if (File.Exists(temp)) File.Delete(temp); throw; }
        // Legacy files are archived only after the new file is in place, so any earlier failure
        // leaves them where they were.
        ArchiveLegacy(root);
    }

    internal static void UpgradeShortcuts(string root, Ini doc)
    {
        // Schema "2" marks the upgrade as done, so later runs return without writing.
        if (doc.Get("controls", "fullscreen_shortcut_schema", "0") == "2") return;
        string keyboard = "controls.keyboard", ps = "controls.playstation", xbox = "controls.xbox";
        // Changes only the exact old binding, and only when the alternate is unbound or absent, so
        // user customisations stay untouched.
        if (doc.Get(keyboard, "fullscreen", "") == "1,13,1,4" && doc.Get(keyboard, "fullscreen.alternate", "0,0,1,0") == "0,0,1,0")
            doc.Set(keyboard, "fullscreen.alternate", "1,122,1,0");
        if (doc.Get(ps, "fullscreen", "") == "2,20,1,0" && doc.Get(ps, "fullscreen.alternate", "0,0,1,0") == "0,0,1,0")
        {
            doc.Set(ps, "fullscreen", "3,4,1,0");
            doc.Set(ps, "fullscreen.alternate", "2,20,1,0");
        }
        // The xbox binding is filled in only when unbound or absent.
        if (doc.Get(xbox, "fullscreen", "0,0,1,0") == "0,0,1,0") doc.Set(xbox, "fullscreen", "3,4,1,0");
        if (!doc.Values.ContainsKey("video/fullscreen")) doc.Set("video", "fullscreen", "0");
        // The marker is written even if no binding changed, so the file is rewritten once.
        doc.Set("controls", "fullscreen_shortcut_schema", "2");
        // A document that fails validation throws here, before anything is written.
        Validate(doc);
        string candidate = Path.Combine(root, "settings.ini");
        string temp = candidate + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The previous settings.ini goes to its own timestamped folder via File.Replace.
        string backup = Path.Combine(root, "user-data", "settings-backup", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-shortcuts-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        File.WriteAllText(temp, doc.ToString(), new System.Text.UTF8Encoding(false));
        try { File.Replace(temp, candidate, Path.Combine(backup, "settings.ini")); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static void ArchiveLegacy(string root)
    {
        // The folder name is built on every call but created only when some legacy file exists.
        string backup = Path.Combine(root, "user-data", "settings-backup", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        string[] legacy = { "display.ini", "camera.ini", "video.ini", "prompts.ini", "controls.ini" };
        if (legacy.Any(n => File.Exists(Path.Combine(root, n))))
        {
            Directory.CreateDirectory(backup);
            foreach (string n in legacy)
            {
                string p = Path.Combine(root, n);
                // Each legacy file found is moved, not copied, so a later Ensure finds none and
                // archives nothing.
                if (File.Exists(p)) File.Move(p, Path.Combine(backup, n));
            }
        }
    }
}
