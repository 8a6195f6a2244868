/*
 * Drives the launcher end to end against the shared fixture folder. It covers Main refusing to
 * start without a disc, importing the made-up image into the game slot, preparing and running the
 * portable build, and reusing the build cache on a second preparation. Other tests check single
 * pieces: tools-archive verification, region lookup by executable hash, disc image checks before
 * extraction, the bounded Copy helper and argument quoting, picking the active slot by timestamp,
 * and logging a shortcut failure. Some tests change files under Fixture.Root, and
 * ImportPrepareAndStartTheGame writes the usa package back before it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NUnit.Framework;

public class LauncherTests
{
    [Test]
    public void LauncherRefusesAnUnsupportedDiscWithANotice()
    {
        var notices = new List<string>();
        // The WinForms timer ticks on the thread that pumps Main's dialogs. Every 100 ms it
        // records the title of each open UpdatePrompt and closes it with OK, so Main returns
        // instead of waiting for a click.
        using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            closer.Tick += delegate
            {
                // ToArray takes a copy first, because closing a prompt changes
                // Application.OpenForms while the loop runs.
                foreach (var prompt in Application.OpenForms.OfType<UpdatePrompt>().ToArray())
                {
                    notices.Add(prompt.Text);
                    prompt.DialogResult = DialogResult.OK;
                }
            };
            closer.Start();
            // Main is non-public, so it is found by reflection and invoked with an empty argument
            // array.
            var main = typeof(Launcher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.AreEqual(1, main.Invoke(null, new object[] { new string[0] }));
        }
        Assert.AreEqual(new[] { "DWG2 — Game disc not found" }, notices);
    }

    [Test]
    public void ImportPrepareAndStartTheGame()
    {
        var scan = new Launcher.PackageScan(Fixture.Root);
        Assert.IsNull(scan.UsaPath ?? scan.EuPath ?? scan.JpPath, "a made-up executable is never a supported disc");
        var slot = Launcher.Game;
        var updates = new List<int>();
        using (var disc = new Disc(Fixture.Iso))
        {
            Assert.AreEqual(Fixture.XexHash, disc.ExecutableHash());
            // The percentages reported during extraction are collected; the last of them is
            // checked below.
            disc.Extract(slot, delegate { }, CancellationToken.None, new SetupProgress(u => updates.Add(u.Percent)));
        }
        // The slot now holds an executable with the disc's hash and the media strings file, but no
        // $SystemUpdate folder.
        Assert.AreEqual(Fixture.XexHash, Launcher.InstalledXexHash(slot));
        Assert.IsTrue(File.Exists(Path.Combine(slot, "media", "strings.bin")));
        Assert.IsFalse(Directory.Exists(Path.Combine(slot, "$SystemUpdate")));
        Assert.AreEqual(95, updates.Last());
        // With only this slot imported, it is the active game-data folder.
        Assert.AreEqual(slot, Launcher.ActiveGameDataDir());

        // Settings are created before preparation; the settings.ini written here is passed to the
        // built game below.
        PlayerSettings.Ensure(Fixture.Root);
        var log = new List<string>();
        PortableBuild.Prepare(log.Add);
        // In the stamp file, the second line holds the executable hash and the third holds the
        // hash of the built dwg2.exe.
        var stamp = File.ReadAllLines(Path.Combine(Fixture.Root, "bin", "portable-build.txt"));
        Assert.AreEqual(Fixture.XexHash, stamp[1]);
        Assert.AreEqual(Launcher.Hash(Path.Combine(Fixture.Root, "bin", "dwg2.exe")), stamp[2]);
        // Runs the built game with the slot folder and the settings file as its two arguments; on
        // a non-zero exit, the output becomes the failure message.
        var game = Fixture.Run(Path.Combine(Fixture.Root, "bin", "dwg2.exe"), Launcher.Quote(slot) + " " + Launcher.Quote(Path.Combine(Fixture.Root, "settings.ini")), Fixture.Root);
        Assert.AreEqual(0, game.Item1, game.Item2);
        // The count of 4 objects matches the 4 units that the second preparation reports as
        // reused.
        StringAssert.Contains("79 functions from 4 objects", game.Item2);
        // The supported-hash check stays in force: a made-up executable is never ready to start.
        Assert.IsFalse(PortableBuild.Ready(slot));

        // A second preparation reuses the generated source and every compiled part.
        PortableBuild.Prepare(log.Add);
        // The summary names are sorted ordinally and the last one is taken as the report of the
        // second preparation.
        var summary = Directory.GetFiles(Path.Combine(Fixture.Root, "logs"), "build-cache-*.json").OrderBy(x => x, StringComparer.Ordinal).Last();
        var counts = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(summary));
        // Generation is reused, none of the units is compiled, and all 4 are reused.
        Assert.AreEqual(true, counts["generationReused"]);
        Assert.AreEqual(0, counts["compiledUnits"]);
        Assert.AreEqual(4, counts["reusedUnits"]);

        // A package listing this executable under the id jp: the build is still named by the
        // executable hash, under the stamp Ready reads for it.
        var tools = Path.Combine(Fixture.Out, "stubs", "stub-tools.exe");
        // Rewrites the package so that this hash is listed under jp instead of usa.
        Assert.AreEqual(0, Fixture.Run(tools, "make-package " + Launcher.Quote(Fixture.Root) + " --region jp=" + Fixture.XexHash, Fixture.Root).Item1);
        // Deleting the stamp makes the next preparation write it again, which shows which stamp
        // name the jp-listed build uses.
        File.Delete(Path.Combine(Fixture.Root, "bin", "portable-build.txt"));
        PortableBuild.Prepare(log.Add);
        Assert.IsTrue(File.Exists(Path.Combine(Fixture.Root, "bin", "portable-build.txt")));
        Assert.IsFalse(File.Exists(Path.Combine(Fixture.Root, "bin", "portable-build-jp.txt")));
        // Puts back the usa listing that the fixture created.
        Assert.AreEqual(0, Fixture.Run(tools, "make-package " + Launcher.Quote(Fixture.Root) + " --region usa=" + Fixture.XexHash, Fixture.Root).Item1);
    }

    [Test]
    public void ToolsArchiveIsVerifiedBeforeUse()
    {
        var folder = Fixture.Temporary();
        var preparation = Path.Combine(Fixture.Root, "preparation");
        // Works on copies, so the changes below leave the fixture's preparation folder untouched.
        foreach (var name in new[] { "tools.zip", "package.json", "build.json" }) File.Copy(Path.Combine(preparation, name), Path.Combine(folder, name));
        string zip = Path.Combine(folder, "tools.zip"), info = Path.Combine(folder, "package.json"), build = Path.Combine(folder, "build.json");
        PortableBuild.ExtractVerifiedToolsArchive(zip, info, build, Path.Combine(folder, "good"));
        Assert.IsTrue(File.Exists(Path.Combine(folder, "good", "toolchain", "dwg2-cc.exe")));

        // A loose build.json that differs from the archived copy.
        File.AppendAllText(build, " ");
        var error = Assert.Throws<InvalidDataException>(() => PortableBuild.ExtractVerifiedToolsArchive(zip, info, build, Path.Combine(folder, "changed")));
        StringAssert.Contains("build.json", error.Message);
        // A manifest path that leaves the package folder.
        File.WriteAllText(build, File.ReadAllText(Path.Combine(preparation, "build.json")).Replace("\"include/dwg2_runtime.h\"", "\"../dwg2_runtime.h\""));
        error = Assert.Throws<InvalidDataException>(() => PortableBuild.ExtractVerifiedToolsArchive(zip, info, build, Path.Combine(folder, "escape")));
        StringAssert.Contains("escapes", error.Message);
        // An archive whose hash is not the recorded one.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update)) archive.CreateEntry("extra.txt");
        File.Copy(Path.Combine(preparation, "build.json"), build, true);
        error = Assert.Throws<InvalidDataException>(() => PortableBuild.ExtractVerifiedToolsArchive(zip, info, build, Path.Combine(folder, "damaged")));
        StringAssert.Contains("damaged", error.Message);
    }

    [Test]
    public void RegionsAreResolvedByExecutableHash()
    {
        // The hash is given in lower case and looked up in upper case, so matching ignores case;
        // the later lookup of "ab" against "AB" relies on the same rule.
        var usa = "0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b";
        // With no regions listed, only the hash above resolves, to the default config, and the
        // fixture's hash is refused.
        var recipe = new PortableBuild.Recipe { link = new[] { "-lm", "{portable}/lib/libdwg2-host.a" } };
        Assert.AreEqual("config/dwg2.toml", PortableBuild.ResolveRegion(recipe, usa.ToUpperInvariant()).config);
        Assert.Throws<InvalidDataException>(() => PortableBuild.ResolveRegion(recipe, Fixture.XexHash));
        // Once regions are listed, only they are searched. The usa hash that resolved before is
        // refused, and so is the entry whose config is blank.
        recipe.regions = new[] {
            new PortableBuild.RegionSpec { id = "jp", xexSha256 = "AB", config = "config/jp.toml", hostLib = "lib\\jp.a" },
            new PortableBuild.RegionSpec { id = "bad", xexSha256 = "cd", config = " ", hostLib = "lib/x.a" } };
        var jp = PortableBuild.ResolveRegion(recipe, "ab");
        // The jp host library takes the place of the default one, with its backslash written as a
        // slash; -lm is kept as it is.
        Assert.AreEqual(new[] { "-lm", "{portable}/lib/jp.a" }, PortableBuild.RegionLinkTemplate(recipe, jp));
        Assert.Throws<InvalidDataException>(() => PortableBuild.ResolveRegion(recipe, "cd"));
        Assert.Throws<InvalidDataException>(() => PortableBuild.ResolveRegion(recipe, usa));
    }

    [Test]
    public void DiscImagesAreCheckedBeforeExtraction()
    {
        var folder = Fixture.Temporary();
        var plain = Path.Combine(folder, "plain.iso");
        // A file of 70000 zero bytes has no disc structure and is refused already by the
        // constructor.
        File.WriteAllBytes(plain, new byte[70000]);
        Assert.Throws<InvalidDataException>(() => new Disc(plain).Dispose());
        var bytes = File.ReadAllBytes(Fixture.Iso);
        var at = IndexOf(bytes, "intro.wmv");
        // Changes one character of a file name on the image to a dot, which extraction refuses.
        System.Text.Encoding.ASCII.GetBytes("intro.wm.").CopyTo(bytes, at);
        var unsafeName = Path.Combine(folder, "unsafe.iso");
        File.WriteAllBytes(unsafeName, bytes);
        using (var disc = new Disc(unsafeName))
            Assert.Throws<InvalidDataException>(() => disc.Extract(Path.Combine(folder, "out"), delegate { }, CancellationToken.None));
        // The dry pass rejects the image before anything is written.
        Assert.IsFalse(Directory.Exists(Path.Combine(folder, "out")));
        // A file whose recorded size runs past the end of the image.
        bytes = File.ReadAllBytes(Fixture.Iso);
        BitConverter.GetBytes(0x7FFFFFF0u).CopyTo(bytes, IndexOf(bytes, "default.xex") - 6);
        var truncated = Path.Combine(folder, "truncated.iso");
        File.WriteAllBytes(truncated, bytes);
        using (var disc = new Disc(truncated))
            Assert.Throws<InvalidDataException>(() => disc.Extract(Path.Combine(folder, "cut"), delegate { }, CancellationToken.None));
        using (var cancel = new CancellationTokenSource())
        using (var disc = new Disc(Fixture.Iso))
        {
            // The token is cancelled before Extract starts, so Extract throws instead of
            // extracting.
            cancel.Cancel();
            Assert.Throws<OperationCanceledException>(() => disc.Extract(Path.Combine(folder, "cancelled"), delegate { }, cancel.Token));
        }
    }

    static int IndexOf(byte[] data, string text)
    {
        var pattern = System.Text.Encoding.ASCII.GetBytes(text);
        // Tries every start position where the pattern fits and returns the first full match;
        // First throws if none matches.
        return Enumerable.Range(0, data.Length - pattern.Length + 1).First(i => pattern.Select((b, j) => data[i + j] == b).All(x => x));
    }

    [Test]
    public void CopyTakesExactlyTheGivenBytes()
    {
        var copied = new List<long>();
        var target = new MemoryStream();
        // Copies 7 of 10 bytes through a 4-byte buffer: the callback sees 4 and then 3, and the
        // target ends up with exactly 7 bytes.
        Launcher.Copy(new MemoryStream(new byte[10]), target, 7, CancellationToken.None, copied.Add, new byte[4]);
        Assert.AreEqual(new long[] { 4, 3 }, copied);
        Assert.AreEqual(7, target.Length);
        // A source shorter than the requested count makes Copy throw EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => Launcher.Copy(new MemoryStream(new byte[3]), new MemoryStream(), 7, CancellationToken.None, delegate { }, new byte[4]));
        Assert.IsFalse(Launcher.IsSupportedXexHash(null));
        // Quote doubles backslashes that come before a quote or the closing quote, escapes the
        // quote itself, and wraps the text in quotes, so a\"b c\ becomes "a\\\"b c\\".
        Assert.AreEqual("\"a\\\\\\\"b c\\\\\"", Launcher.Quote("a\\\"b c\\"));
    }

    [Test]
    public void TheSlotImportedLastIsActive()
    {
        var jp = Path.Combine(Fixture.Root, "game-data-jp");
        Directory.CreateDirectory(jp);
        File.WriteAllText(Path.Combine(jp, "default.xex"), "jp");
        try
        {
            // A write time one day ahead makes the jp slot newer than the usa slot, so the jp slot
            // becomes active.
            File.SetLastWriteTimeUtc(Path.Combine(jp, "default.xex"), DateTime.UtcNow.AddDays(1));
            Assert.AreEqual(jp, Launcher.ActiveGameDataDir());
            // A trailing slash does not stop the path from being recognised as the jp slot.
            Assert.IsTrue(Launcher.IsJpSlot(jp + "/"));
            Assert.IsFalse(Launcher.IsJpSlot(Launcher.Game));
            // A JP slot holding another executable is never ready.
            Assert.IsFalse(PortableBuild.Ready(jp));
        }
        finally { Directory.Delete(jp, true); }
    }

    [Test]
    public void ShortcutFailureDoesNotStopTheLauncher()
    {
        var folder = Fixture.Temporary();
        // TryEnsure returns normally, and the exception text is written to
        // logs/desktop-shortcut.log in the folder.
        DesktopShortcut.TryEnsure(folder);
        StringAssert.Contains("Exception", File.ReadAllText(Path.Combine(folder, "logs", "desktop-shortcut.log")));
    }
}
