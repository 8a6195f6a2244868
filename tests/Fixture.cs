/*
 * Builds one shared launcher folder in the temp directory before any test runs, and deletes it
 * after all of them finish. CreateRoot writes an executable from seeded random bytes and hashes
 * it. It then runs the stub tools from the build output to make a disc image around that
 * executable and a preparation package that lists its hash as usa. Tests reach the folder,
 * executable, hash and image through the static fields, and use Run for child processes and
 * Temporary for scratch folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

/// <summary>
/// One launcher folder for the whole run: Launcher.Root points at it before any PortableBuild use,
/// with a stand-in preparation package that also lists the made-up disc's executable as a USA
/// build, and the made-up disc image beside it.
/// </summary>
[SetUpFixture]
public class Fixture
{
    /// <summary>
    /// Parent of the test assembly's folder; the stubs folder and the built helper programs are
    /// looked up under it.
    /// </summary>
    internal static readonly string Out = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, ".."));
    internal static string Root, Xex, XexHash, Iso;

    [OneTimeSetUp]
    public void CreateRoot()
    {
        Root = Path.Combine(Path.GetTempPath(), "dwg2-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // Set right after the folder exists, so later launcher calls in this run resolve their
        // paths under it.
        Launcher.Root = Root;
        Xex = Path.Combine(Path.GetTempPath(), "dwg2-tests-" + Guid.NewGuid().ToString("N") + ".xex");
        var bytes = new byte[5000];
        // The fixed seed gives the same bytes, and so the same hash, on every run.
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(Xex, bytes);
        XexHash = Launcher.Hash(Xex);
        Iso = Path.Combine(Root, "made-up.iso");
        Assert.AreEqual(0, Run(Path.Combine(Out, "stubs", "stub-tools.exe"), "make-disc " + Launcher.Quote(Iso) + " " + Launcher.Quote(Xex), Root).Item1);
        // The package names the hash computed above, so this step has to come after Launcher.Hash.
        Assert.AreEqual(0, Run(Path.Combine(Out, "stubs", "stub-tools.exe"), "make-package " + Launcher.Quote(Root) + " --region usa=" + XexHash, Root).Item1);
    }

    [OneTimeTearDown]
    public void RemoveRoot()
    {
        Directory.Delete(Root, true);
        File.Delete(Xex);
    }

    internal static Tuple<int, string> Run(string exe, string arguments, string folder)
    {
        var start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder };
        using (var process = Process.Start(start))
        {
            // Output is read to the end before waiting, so a child that fills the redirected pipe
            // cannot stall before it exits.
            var output = process.StandardOutput.ReadToEnd();
            // Fails the test if the process runs longer than one minute.
            Assert.IsTrue(process.WaitForExit(60000), exe + " did not finish");
            return Tuple.Create(process.ExitCode, output);
        }
    }

    internal static string Temporary()
    {
        // Scratch folders sit inside Root, so the one-time teardown removes them too.
        var path = Path.Combine(Root, "t-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
