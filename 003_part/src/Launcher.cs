/*
 * The launcher's start class. Main imports a supported disc image found beside DWG2R.exe into its
 * region's game data slot, keeps settings.ini, prepares the game from the preparation package and
 * starts it, returning the game's exit code. USA and Europe share one executable hash; the slot
 * imported last is the active one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    const string UsaXex = "0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b";
    const string JpXex = "80bc641d1eb4735d0b2bbe286585a9adb3a70ceb24982917622c9cf0d2c47d68";
    /// <summary>
    /// The folder of DWG2R.exe; preparation, bin, logs, settings.ini and the game data slots live
    /// under it.
    /// </summary>
    internal static string Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\', '/');
    internal static string Game { get { return Path.Combine(Root, "game-data"); } }
    static string JpGame { get { return Path.Combine(Root, "game-data-jp"); } }

    internal sealed class PackageScan
    {
        internal string UsaPath { get; private set; }
        internal string EuPath { get; private set; }
        internal string JpPath { get; private set; }
        /// <summary>
        /// Sorts the *.iso images in the folder by their executable hash; the first image of each
        /// region in ordinal order is kept, and unreadable or unsupported images are skipped.
        /// </summary>
        internal PackageScan(string folder)
        {
            foreach (var image in Directory.GetFiles(folder, "*.iso").OrderBy(x => x, StringComparer.Ordinal))
            {
                string hash;
                try { using (var disc = new Disc(image)) hash = disc.ExecutableHash(); }
                catch (IOException) { continue; }
                catch (InvalidDataException) { continue; }
                if (hash == UsaXex && UsaPath == null) UsaPath = image;
                else if (hash == JpXex && JpPath == null) JpPath = image;
            }
        }
    }

    /// <summary>
    /// The slot holding a default.xex, the one written last when both do; null when none does.
    /// </summary>
    internal static string ActiveGameDataDir()
    {
        return new[] { Game, JpGame }.Where(d => File.Exists(Path.Combine(d, "default.xex")))
            .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "default.xex"))).FirstOrDefault();
    }

    internal static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var file = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    internal static bool IsSupportedXexHash(string hash) { return hash == UsaXex || hash == JpXex; }

    internal static bool IsJpSlot(string dir)
    {
        return string.Equals(Path.GetFileName(Path.GetFullPath(dir).TrimEnd('\\', '/')), "game-data-jp", StringComparison.OrdinalIgnoreCase);
    }

    internal static string InstalledXexHash(string dir)
    {
        var xex = Path.Combine(dir, "default.xex");
        return File.Exists(xex) ? Hash(xex) : null;
    }

    internal static string Quote(string text) { return Bootstrap.Quote(text); }

    /// <summary>
    /// Copies exactly count bytes through buffer, checking the token and reporting each chunk; a
    /// source that ends early throws.
    /// </summary>
    internal static void Copy(Stream source, Stream destination, long count, CancellationToken token, Action<long> copied, byte[] buffer)
    {
        while (count > 0)
        {
            token.ThrowIfCancellationRequested();
            int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read <= 0) throw new EndOfStreamException("The game image ends early.");
            destination.Write(buffer, 0, read);
            count -= read;
            copied(read);
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        void Notice(string title, string message) { using (var prompt = UpdatePrompt.Information(title, message)) prompt.ShowDialog(); }
        Application.EnableVisualStyles();
        try
        {
            var game = ActiveGameDataDir();
            if (game == null || !PortableBuild.Ready(game))
            {
                string image = null, region = null;
                // An imported game whose build is missing or stale is prepared again without a new
                // import.
                if (game == null || !IsSupportedXexHash(InstalledXexHash(game)))
                {
                    var scan = new PackageScan(Root);
                    int found = new[] { scan.UsaPath, scan.EuPath, scan.JpPath }.Count(x => x != null);
                    if (found == 0)
                    {
                        Notice("Game disc not found", "Place a supported Dynasty Warriors: Gundam 2 disc image (.iso) beside DWG2R.exe, then start DWG2R again.");
                        return 1;
                    }
                    image = scan.UsaPath ?? scan.EuPath ?? scan.JpPath;
                    if (found > 1)
                        using (var dialog = new RegionSelectDialog(scan))
                        {
                            if (dialog.ShowDialog() != DialogResult.OK) return 1;
                            image = dialog.SelectedPath;
                        }
                    region = image == scan.JpPath ? "jp" : image == scan.EuPath ? "eu" : "usa";
                    game = region == "jp" ? JpGame : Game;
                }
                var slot = game;
                Progress.Run(delegate(SetupProgress progress, CancellationToken token)
                {
                    if (image != null)
                    {
                        // The image is extracted beside the slot and moved in only when complete.
                        var temporary = Path.Combine(Root, ".import-" + Guid.NewGuid().ToString("N"));
                        try
                        {
                            using (var disc = new Disc(image))
                            {
                                if (!disc.HasSupportedExecutable()) throw new InvalidDataException("This disc image is not a supported release.");
                                disc.Extract(temporary, progress.ReportText, token, progress.Range(0, 0.4));
                            }
                            if (Directory.Exists(slot)) Directory.Delete(slot, true);
                            Directory.Move(temporary, slot);
                        }
                        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
                    }
                    PlayerSettings.Ensure(Root);
                    if (region != null) PlayerSettings.ApplyInitialRegionDefaults(Root, region);
                    progress.DisableCancellation();
                    PortableBuild.Prepare(slot, progress.ReportText, progress.Range(0.4, 1));
                }, true);
                if (!PortableBuild.Ready(game))
                {
                    Notice("Game not ready", "The prepared game could not be verified. See the logs folder beside DWG2R.exe.");
                    return 1;
                }
            }
            PlayerSettings.Ensure(Root);
            DesktopShortcut.TryEnsure(Root);
            var exe = Path.Combine(Root, "bin", IsJpSlot(game) ? "dwg2-jp.exe" : "dwg2.exe");
            using (var process = Process.Start(new ProcessStartInfo(exe, Quote(game) + " " + Quote(Path.Combine(Root, "settings.ini"))) { UseShellExecute = false, WorkingDirectory = Root }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (OperationCanceledException)
        {
            Notice("Setup cancelled", "Your game was not changed. Start DWG2R again to continue.");
            return 1;
        }
        catch (Exception error)
        {
            Notice("Setup needs attention", error.Message);
            return 1;
        }
    }
}
