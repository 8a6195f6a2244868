/*
 * Checks progress reporting and the small helper programs. SetupProgress maps nested ranges onto
 * one percentage that never falls and stays at or below 99 until Complete. Progress.Run runs work
 * in a window, forwards its updates and rethrows the work's exception. UpdateInstallProgress is
 * run both as its own program against a status.json file and as a form. Bootstrap.exe is copied
 * beside a launcher folder to check that it starts the program inside that folder and passes its
 * arguments through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;

public class SetupTests
{
    [Test]
    public void ProgressWindowRunsTheWorkAndCloses()
    {
        var seen = new List<int>();
        // Range(0.5, 1) maps 0.5 to 75 percent, so both the report and the text-only update show
        // 75; the final 100 appears when Run finishes the work.
        Progress.Run((progress, token) => { progress.Range(0.5, 1).Report(0.5, "half"); progress.ReportText("text"); }, true, u => seen.Add(u.Percent));
        Assert.AreEqual(new[] { 75, 75, 100 }, seen);
        // The work's exception reaches the caller with its own message.
        var error = Assert.Throws<IOException>(() => Progress.Run((progress, token) => { throw new IOException("disk full"); }, false));
        Assert.AreEqual("disk full", error.Message);
    }

    [Test]
    public void ProgressNeverGoesBackwardsOrPastCompletion()
    {
        var seen = new List<string>();
        var root = new SetupProgress(u => seen.Add(u.Percent + " " + u.Message));
        // Nested ranges compose: the upper half of 0.2 to 0.6 covers 40 to 60 percent, so 0 gives
        // 40 and 2 is held at 60.
        var inner = root.Range(0.2, 0.6).Range(0.5, 1);
        inner.Report(0, "a");
        inner.Report(2, "b");
        // 0.1 would be 10 percent, lower than 60, so nothing is reported.
        root.Report(0.1, "back");
        // A full report stops at 99; a new message at the same percentage is still reported.
        root.Report(1, "b");
        root.Report(1, "c");
        root.Complete();
        // Reports that come after Complete are dropped.
        root.Report(1, "late");
        Assert.AreEqual(new[] { "40 a", "60 b", "99 b", "99 c", "100 Your game is ready." }, seen);
        // A range whose end is below its start throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => root.Range(0.6, 0.2));
    }

    [Test]
    public void UpdateInstallProgressClosesWhenTheWorkerIsDone()
    {
        var folder = Fixture.Temporary();
        var status = Path.Combine(folder, "status.json");
        File.WriteAllText(status, "{\"state\":\"done\",\"message\":\"Installed\",\"completed\":4,\"total\":4}");
        var program = Path.Combine(Fixture.Out, "UpdateInstallProgress.exe");
        var pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        // A done status lets the program exit with 0 when given this test process's id; an id of
        // 0, or no id at all, gives exit code 2.
        Assert.AreEqual(0, Fixture.Run(program, Launcher.Quote(status) + " " + pid, folder).Item1);
        Assert.AreEqual(2, Fixture.Run(program, Launcher.Quote(status) + " 0", folder).Item1);
        Assert.AreEqual(2, Fixture.Run(program, Launcher.Quote(status), folder).Item1);
    }

    [Test]
    public void UpdateStatusFailureKeepsTheWindowOpen()
    {
        var folder = Fixture.Temporary();
        var status = Path.Combine(folder, "status.json");
        File.WriteAllText(status, "{\"state\":\"failed\",\"message\":\"Disk full\"}");
        using (var form = new UpdateInstallProgress(status, System.Diagnostics.Process.GetCurrentProcess().Id))
        {
            // Messages are pumped for two seconds so the form can read the failed status; it then
            // has to stay open, keep its close box and show the message.
            form.ShowVisible();
            var until = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.IsTrue(form.Visible);
            Assert.IsTrue(form.ControlBox);
            Assert.IsTrue(form.Controls.OfType<Label>().Any(l => l.Text == "Disk full"));
        }
    }

    [Test]
    public void BootstrapStartsTheLauncherBesideIt()
    {
        var folder = Fixture.Temporary();
        // Bootstrap.exe sits one level above this folder, whose name carries a version suffix, and
        // has to start DWG2R.exe inside it.
        var launcher = Path.Combine(folder, "DWG2Recomp-v04.4");
        Directory.CreateDirectory(launcher);
        File.Copy(Path.Combine(Fixture.Out, "Bootstrap.exe"), Path.Combine(folder, "Bootstrap.exe"));
        // Compiles a tiny DWG2R.exe that writes its arguments to args.txt and exits with 7, so the
        // exit code shows that Bootstrap returns the child's code.
        var echo = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(launcher, "DWG2R.exe") },
            "class Echo { static int Main(string[] a) { System.IO.File.WriteAllLines(\"args.txt\", a); return 7; } }");
        Assert.IsFalse(echo.Errors.HasErrors);
        // The list includes a space, a quote after a backslash, a trailing backslash and an empty
        // string, and each has to survive Quote and the restart.
        var args = new[] { "plain", "two words", "a\\\"b", "dir\\", "" };
        Assert.AreEqual(7, Fixture.Run(Path.Combine(folder, "Bootstrap.exe"), string.Join(" ", args.Select(Launcher.Quote)), folder).Item1);
        // args.txt is found in the launcher folder, so the child ran with that folder as its
        // working directory.
        Assert.AreEqual(args, File.ReadAllLines(Path.Combine(launcher, "args.txt")));
    }
}
