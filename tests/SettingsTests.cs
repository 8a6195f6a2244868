/*
 * Covers PlayerSettings. Ensure and ApplyInitialRegionDefaults build settings.ini from defaults
 * and legacy .ini files, and upgrade an existing file in place only once. When a legacy file is
 * invalid, they leave no settings behind. Load reads the file back, and Get looks up a section and
 * key with a fallback value. Validate throws InvalidDataException on out-of-range values, bindings
 * it refuses, keys repeated in another letter case, and keys outside any section.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;

public class SettingsTests
{
    [Test]
    public void NewSettingsComeFromTheDefaultsAndLegacyFiles()
    {
        var root = Fixture.Temporary();
        // The legacy camera file supplies the field of view, and the display value 15 ends up as
        // resolution_scale 1.
        File.WriteAllText(Path.Combine(root, "camera.ini"), "DWG2_FOV_V2 25");
        File.WriteAllText(Path.Combine(root, "display.ini"), "15");
        PlayerSettings.ApplyInitialRegionDefaults(root, "jp");
        var settings = PlayerSettings.Load(root);
        PlayerSettings.Validate(settings);
        Assert.AreEqual("25", settings.Get("camera", "fov_percent", ""));
        Assert.AreEqual("1", settings.Get("graphics", "resolution_scale", ""));
        // The jp defaults give language 2, voice_language 1 and fmv_language -1.
        Assert.AreEqual(new[] { "2", "1", "-1" }, new[] { "language", "voice_language", "fmv_language" }.Select(k => settings.Get("general", k, "")).ToArray());
        Assert.AreEqual("1,122,1,0", settings.Get("controls.keyboard", "fullscreen.alternate", ""));
        Assert.IsFalse(File.Exists(Path.Combine(root, "camera.ini")), "legacy files move to a backup");
        // A western region later sets only the language, and a repeat leaves the file alone.
        PlayerSettings.ApplyInitialRegionDefaults(root, "usa", 4);
        Assert.AreEqual("4", PlayerSettings.Load(root).Get("general", "language", ""));
        PlayerSettings.Ensure(root);
        Assert.AreEqual("1", PlayerSettings.Load(root).Get("general", "voice_language", ""));
    }

    [Test]
    public void InvalidLegacyFileLeavesNoSettings()
    {
        var root = Fixture.Temporary();
        File.WriteAllText(Path.Combine(root, "video.ini"), "DWG2_VIDEO_V2 1");
        // The invalid legacy file makes Ensure throw before settings.ini is written, and video.ini
        // stays where it is.
        Assert.Throws<InvalidDataException>(() => PlayerSettings.Ensure(root));
        Assert.IsFalse(File.Exists(Path.Combine(root, "settings.ini")));
        Assert.IsTrue(File.Exists(Path.Combine(root, "video.ini")));
    }

    [Test]
    public void ExistingSettingsAreUpgradedOnce()
    {
        var root = Fixture.Temporary();
        // The user's comment line and the inline comment must survive the upgrade; only the value
        // 15 is rewritten.
        File.WriteAllText(Path.Combine(root, "settings.ini"), "; mine\n[graphics]\nresolution_scale = 15 ; old\n[controls.playstation]\nfullscreen = 2,20,1,0\n");
        PlayerSettings.Ensure(root);
        var text = File.ReadAllText(Path.Combine(root, "settings.ini"));
        StringAssert.StartsWith("; mine\n[graphics]\nresolution_scale = 1 ; old\n", text);
        var settings = PlayerSettings.Load(root);
        // The old playstation fullscreen binding moves to fullscreen.alternate and the new default
        // takes its place, recorded as shortcut schema 2.
        Assert.AreEqual("3,4,1,0", settings.Get("controls.playstation", "fullscreen", ""));
        Assert.AreEqual("2,20,1,0", settings.Get("controls.playstation", "fullscreen.alternate", ""));
        Assert.AreEqual("2", settings.Get("controls", "fullscreen_shortcut_schema", ""));
        // The first Ensure leaves two backup folders.
        Assert.AreEqual(2, Directory.GetDirectories(Path.Combine(root, "user-data", "settings-backup")).Length);
        // A second Ensure leaves the text exactly as it was.
        PlayerSettings.Ensure(root);
        Assert.AreEqual(text, File.ReadAllText(Path.Combine(root, "settings.ini")));
    }

    /// <summary>
    /// Each case breaks one rule: fov 12, fps 90, a refused keyboard binding, a refused controller
    /// binding, language 7, a key repeated in another case, and a key before any section.
    /// </summary>
    [TestCase("[camera]\nfov_percent = 12\n")]
    [TestCase("[video]\npresentation_fps = 90\n")]
    [TestCase("[controls.keyboard]\na = 2,4,1,0\n")]
    [TestCase("[controls.xbox]\nb = 3,4,1,1\n")]
    [TestCase("[general]\nlanguage = 7\n")]
    [TestCase("[general]\nlanguage = 1\nLANGUAGE = 1\n")]
    [TestCase("language = 1\n")]
    public void ValidateRejects(string text)
    {
        Assert.Throws<InvalidDataException>(() => PlayerSettings.Validate(new PlayerSettings.Ini(text)));
    }

    [Test]
    public void ValidateAcceptsBoundBindings()
    {
        // Values that still pass: fov 100, the keyboard binding 1,13,1,4, and controller bindings
        // including one with -1 in the third field.
        PlayerSettings.Validate(new PlayerSettings.Ini("[controls.keyboard]\na = 1,13,1,4\n[controls.xbox]\nb = 2,25,-1,0\nlt = 3,5,1,0\n[camera]\nfov_percent = 100\n"));
    }
}
