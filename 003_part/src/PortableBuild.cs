/*
 * Builds a native Windows executable from the installed game executable, using a translator and
 * toolchain shipped in a package beside the launcher. Prepare checks package.json against
 * tools.zip and expands the archive into a unique folder under .local-build, hashing every entry
 * against build.json. It then points the process-wide Package field at that folder, runs
 * PrepareExpanded, and restores the field in a finally block. PrepareExpanded copies default.xex
 * and picks a region spec, then regenerates or restores the source and compiles only cache misses
 * in parallel. It links the result, stages runtime files and a three-line stamp, and hands the
 * staged folder to InstallStagedBin. Ready later compares that stamp with the recipe buildId, the
 * xex hash and the current executable hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Regenerates, compiles, links and installs the game from the installed
// executable with the translator and toolchain bundled in the preparation package.
internal static class PortableBuild
{
    /// <summary>
    /// Manifest entry: a package-relative path and its expected SHA-256. Extraction compares this
    /// value with a lowercase hex digest that has no dashes, so it must be stored in that form.
    /// </summary>
    internal sealed class Item { public string path { get; set; } public string sha256 { get; set; } }
    /// <summary>
    /// Source must be a path listed in Recipe.files. Target must be a bare file name, because
    /// PrepareExpanded rejects any target that contains a folder; it is copied into bin beside the
    /// executable.
    /// </summary>
    internal sealed class RuntimeItem { public string source { get; set; } public string target { get; set; } }
    /// <summary>
    /// config and hostLib are package-relative paths, and both must also appear in Recipe.files.
    /// xexSha256 selects the spec in ResolveRegion.
    /// </summary>
    internal sealed class RegionSpec { public string id { get; set; } public string xexSha256 { get; set; } public string config { get; set; } public string hostLib { get; set; } }
    /// <summary>
    /// Parsed from build.json. Load and the public ExtractVerifiedToolsArchive accept only format 1
    /// with a non-blank buildId and non-null files, compile, link and runtimeFiles; regions may be
    /// absent.
    /// </summary>
    internal sealed class Recipe
    {
        public int format { get; set; }
        public string buildId { get; set; }
        public string compiler { get; set; }
        public string generator { get; set; }
        /// <summary>
        /// Compiler argument templates; Expand replaces the {portable} and {generated} placeholders
        /// in each one per run.
        /// </summary>
        public string[] compile { get; set; }
        /// <summary>
        /// Link argument templates; RegionLinkTemplate swaps the exact host-library token for the
        /// region's own library.
        /// </summary>
        public string[] link { get; set; }
        public Item[] files { get; set; }
        public RuntimeItem[] runtimeFiles { get; set; }
        public RegionSpec[] regions { get; set; }
    }
    /// <summary>
    /// Read from package.json: the SHA-256 of the whole tools.zip and the exact sum of the
    /// uncompressed entry lengths.
    /// </summary>
    internal sealed class ArchiveInfo { public int format { get; set; } public string sha256 { get; set; } public long expandedBytes { get; set; } }
    /// <summary>
    /// One entry that passed validation. Index is its position in zip.Entries, so every worker can
    /// find it again in its own ZipArchive instance.
    /// </summary>
    private sealed class ArchiveEntryPlan
    {
        internal int Index;
        internal string Name;
        internal string Output;
        internal string Sha256;
        internal long Length;
    }
    /// <summary>
    /// Fixed folder holding tools.zip, package.json and the loose build.json.
    /// </summary>
    private static readonly string CompressedPackage = Path.Combine(Launcher.Root, "preparation");
    /// <summary>
    /// Root that Load, Inside, Expand and Run resolve against. Prepare points it at the temporary
    /// extraction folder for the duration of a build, and every thread in the process sees that
    /// change.
    /// </summary>
    private static string Package = CompressedPackage;

    /// <summary>
    /// Parsed-recipe cache, reused only while path, last-write ticks and length all match;
    /// recipeGate guards reads and writes of these four fields.
    /// </summary>
    private static string cachedRecipePath;
    private static long cachedRecipeTicks;
    private static long cachedRecipeLength;
    private static Recipe cachedRecipe;
    private static readonly object recipeGate = new object();

    /// <summary>
    /// Resolves a manifest path under root and rejects blank, rooted or escaping paths. The
    /// trailing separator stops a sibling such as C:\pkg2 from passing as inside C:\pkg. Example:
    /// root C:\p with "../x" becomes C:\x, which lacks the prefix "C:\p\", so the call throws.
    /// </summary>
    private static string Inside(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Invalid portable package path.");
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Portable package path escapes its folder.");
        return path;
    }

    /// <summary>
    /// Returns the cached recipe when build.json is unchanged; otherwise parses and validates it.
    /// Parsing runs outside the lock, so two threads may both parse, and the last store wins. A
    /// missing file throws instead of returning null.
    /// </summary>
    private static Recipe Load()
    {
        var path = Path.GetFullPath(Path.Combine(Package, "build.json"));
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Extract the entire player ZIP beside DWG2R.exe. Its preparation folder is required.");
        var ticks = info.LastWriteTimeUtc.Ticks;
        var length = info.Length;
        lock (recipeGate)
        {
            if (cachedRecipe != null && cachedRecipeLength == length && cachedRecipeTicks == ticks &&
                string.Equals(cachedRecipePath, path, StringComparison.OrdinalIgnoreCase))
                return cachedRecipe;
        }
        // The limit is 16 * 1024 * 1024 = 16,777,216 characters of JSON.
        var parsed = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Recipe>(File.ReadAllText(path));
        if (parsed == null || parsed.format != 1 || string.IsNullOrWhiteSpace(parsed.buildId) || parsed.files == null || parsed.compile == null || parsed.link == null || parsed.runtimeFiles == null)
            throw new InvalidDataException("Unsupported portable build package.");
        lock (recipeGate)
        {
            cachedRecipePath = path;
            cachedRecipeTicks = ticks;
            cachedRecipeLength = length;
            cachedRecipe = parsed;
        }
        return parsed;
    }

    /// <summary>
    /// With a non-empty regions table, the first non-null spec whose xexSha256 matches (ignoring
    /// case) is returned. A match with a blank config or hostLib throws rather than falling through
    /// to later specs, and no match throws too. A null or empty table accepts only the one fixed
    /// hash below.
    /// </summary>
    internal static RegionSpec ResolveRegion(Recipe r, string xexHash)
    {
        if (r.regions != null && r.regions.Length > 0)
        {
            foreach (var s in r.regions)
            {
                if (s == null) continue;
                if (string.Equals(s.xexSha256, xexHash, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(s.config) || string.IsNullOrWhiteSpace(s.hostLib))
                        throw new InvalidDataException("Invalid portable region specification.");
                    return s;
                }
            }
            throw new InvalidDataException("This portable build package does not support the installed game region.");
        }
        // Legacy package without a region table: assume the single supported USA release.
        if (!string.Equals(xexHash, "0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This portable build package only supports the USA release.");
        return new RegionSpec
        {
            id = "usa",
            xexSha256 = "0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b",
            config = "config/dwg2.toml",
            hostLib = "lib/libdwg2-host.a"
        };
    }

    /// <summary>
    /// Copies the link templates, replacing only arguments exactly equal to the fixed host-library
    /// token. Example: hostLib "lib\x.a" becomes "{portable}/lib/x.a", which Expand later resolves.
    /// </summary>
    internal static string[] RegionLinkTemplate(Recipe r, RegionSpec region)
    {
        // The only region-varying link argument is the host library path.
        var target = "{portable}/" + region.hostLib.Replace('\\', '/');
        return r.link.Select(x => x == "{portable}/lib/libdwg2-host.a" ? target : x).ToArray();
    }

    /// <summary>
    /// Checks the launcher's active game data folder.
    /// </summary>
    internal static bool Ready() { return Ready(Launcher.ActiveGameDataDir()); }

    /// <summary>
    /// A null known hash makes Ready hash default.xex itself.
    /// </summary>
    internal static bool Ready(string gameDataDir) { return Ready(gameDataDir, knownXexHash: null); }

    /// <summary>
    /// Returns false for a missing folder or xex, an unsupported hash, or a slot/region mismatch.
    /// It also returns false for a missing or mismatched stamp or executable, or a missing runtime
    /// file. Because Load is called, a missing build.json throws instead of returning false.
    /// </summary>
    internal static bool Ready(string gameDataDir, string knownXexHash)
    {
        if (string.IsNullOrEmpty(gameDataDir)) return false;
        var xex = Path.Combine(gameDataDir, "default.xex");
        if (!File.Exists(xex)) return false;
        // The authoritative region signal is the hash currently in that persisted slot.
        var hash = knownXexHash ?? Launcher.Hash(xex);
        if (!Launcher.IsSupportedXexHash(hash)) return false;
        var jpSlot = Launcher.IsJpSlot(gameDataDir);
        var dirName = Path.GetFileName(Path.GetFullPath(gameDataDir).TrimEnd('\\', '/'));
        // Exact, case-sensitive comparison against the hash the code treats as the JP build.
        var jpBuild = hash == "80bc641d1eb4735d0b2bbe286585a9adb3a70ceb24982917622c9cf0d2c47d68";
        // A JP slot must hold the JP build, and a folder named game-data must not.
        if (jpSlot && !jpBuild) return false;
        if (dirName.Equals("game-data", StringComparison.OrdinalIgnoreCase) && jpBuild) return false;
        // JP builds use bin/dwg2-jp.exe + a dedicated stamp (avoids overwriting the USA exe/stamp).
        var stamp = Path.Combine(Launcher.Root, "bin", jpBuild ? "portable-build-jp.txt" : "portable-build.txt");
        var exeName = jpBuild ? "dwg2-jp.exe" : "dwg2.exe";
        var exe = Path.Combine(Launcher.Root, "bin", exeName);
        if (!File.Exists(stamp) || !File.Exists(exe)) return false;
        var r = Load();
        var lines = File.ReadAllLines(stamp);
        // Stamp layout as written by PrepareExpanded: buildId, xex hash, executable hash. A new
        // package buildId or a different xex therefore marks the build stale.
        if (lines.Length != 3 || lines[0] != r.buildId || lines[1] != hash) return false;
        // Catches an executable replaced or altered after installation.
        if (lines[2] != Launcher.Hash(exe)) return false;
        // Inside also throws if a runtime target would escape bin.
        return r.runtimeFiles.All(f => File.Exists(Inside(Path.Combine(Launcher.Root, "bin"), f.target)));
    }

    /// <summary>
    /// Substitutes the placeholders, then turns every backslash into a forward slash, including
    /// those inside Package and work. Example: "{portable}/include" with Package C:\r\tools-ab
    /// gives "C:/r/tools-ab/include".
    /// </summary>
    private static string Expand(string text, string work)
    {
        return text.Replace("{portable}", Package)
            .Replace("{generated}", Path.Combine(work, "generated"))
            .Replace('\\', '/');
    }

    /// <summary>
    /// Wraps one argument in double quotes and escapes backslashes and quotes for the response
    /// file. Example: C:\a "b" becomes "C:\\a \"b\"".
    /// </summary>
    private static string ResponseQuote(string text)
    {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Runs one tool step with its arguments in logs/&lt;name&gt;.rsp, one quoted argument per
    /// line, so long argument lists stay off the command line. It merges stdout and stderr into
    /// logs/&lt;name&gt;.log. A run over 15 minutes is killed and throws TimeoutException; a
    /// non-zero exit throws InvalidOperationException.
    /// </summary>
    private static void Run(string name, string exe, IEnumerable<string> arguments, string work, Action<string> report)
    {
        report(name == "finish-game" ? "Finalizing your game..." : name == "prepare-headers" ? "Preparing game resources..." : "Preparing your game...");
        var logs = Path.Combine(work, "logs"); Directory.CreateDirectory(logs);
        var responsePath = Path.Combine(logs, name + ".rsp");
        File.WriteAllLines(responsePath, arguments.Select(ResponseQuote), new UTF8Encoding(false));
        var psi = new ProcessStartInfo(exe, "@" + Launcher.Quote(responsePath)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        // PATH holds only the tool's own folder, the package runtime folder and System32 where it
        // exists, so DLLs resolve from the package before anything installed elsewhere.
        var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
        psi.EnvironmentVariables["PATH"] = Path.GetDirectoryName(exe) + Path.PathSeparator + Path.Combine(Package, "runtime") + (Directory.Exists(system) ? Path.PathSeparator + system : "");
        // Remove inherited compiler/linker redirections.
        foreach (var variable in new[] { "INCLUDE", "LIB", "LIBPATH", "CPATH", "CPLUS_INCLUDE_PATH",
            "C_INCLUDE_PATH", "CL", "_CL_", "LINK", "_LINK_", "COMPILER_PATH", "GCC_EXEC_PREFIX", "SDKROOT" })
            psi.EnvironmentVariables.Remove(variable);
        // TEMP and TMP point inside work, so the tools' temporary files go with the work folder.
        var localTemp = Path.Combine(work, "temp");
        Directory.CreateDirectory(localTemp);
        psi.EnvironmentVariables["TEMP"] = localTemp;
        psi.EnvironmentVariables["TMP"] = localTemp;
        using (var writer = new StreamWriter(Path.Combine(logs, name + ".log"), false, new UTF8Encoding(false)))
        using (var p = new Process())
        {
            // Output and error events can arrive on different threads, so writes to the shared log
            // are serialized.
            var gate = new object();
            p.StartInfo = psi;
            DataReceivedEventHandler write = (sender, e) => { if (e.Data != null) lock (gate) writer.WriteLine(e.Data); };
            p.OutputDataReceived += write; p.ErrorDataReceived += write;
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // 15 * 60 * 1000 = 900,000 ms. After Kill, the process is waited on before throwing,
            // so the log writer is not disposed under a live process.
            if (!p.WaitForExit(15 * 60 * 1000)) { p.Kill(); p.WaitForExit(); throw new TimeoutException(name + " timed out. Your game and previous build are preserved. See " + logs); }
            // The parameterless wait after the timed one lets the asynchronous output handlers
            // finish, so the log is complete before the exit code is checked.
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(name + " failed. Your game and previous build are preserved. See " + Path.Combine(logs, name + ".log"));
        }
    }

    /// <summary>
    /// Falls back to Launcher.Game when no active game data folder is set.
    /// </summary>
    internal static void Prepare(Action<string> report, SetupProgress progress = null)
    {
        Prepare(Launcher.ActiveGameDataDir() ?? Launcher.Game, report, progress);
    }

    /// <summary>
    /// Verifies the archive hash from metadataPath, then parses the given build.json with the same
    /// rules as Load but without touching the recipe cache. The expected map comes from that file,
    /// so the archive is checked against this recipe rather than the one in Package.
    /// </summary>
    internal static void ExtractVerifiedToolsArchive(string archive, string metadataPath, string buildJsonPath,
        string temporary, SetupProgress progress = null)
    {
        var text = File.ReadAllText(metadataPath);
        var info = new JavaScriptSerializer().Deserialize<ArchiveInfo>(text);
        if (info == null || info.format != 1 || info.expandedBytes < 0 || Launcher.Hash(archive) != info.sha256)
            throw new InvalidDataException("The compressed preparation tools are damaged. Extract the complete player ZIP again.");
        var buildText = File.ReadAllText(buildJsonPath);
        var parsed = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Deserialize<Recipe>(buildText);
        if (parsed == null || parsed.format != 1 || string.IsNullOrWhiteSpace(parsed.buildId) || parsed.files == null || parsed.compile == null || parsed.link == null || parsed.runtimeFiles == null)
            throw new InvalidDataException("Unsupported portable build package.");

        // The package folder is used only to check that manifest paths stay inside it.
        var packageDir = Path.GetDirectoryName(buildJsonPath);
        var expected = BuildExpectedToolsMap(parsed, packageDir, buildJsonPath);
        ExtractVerifiedToolsArchive(archive, info, expected, temporary, progress);
    }

    /// <summary>
    /// Maps each manifest path (ignoring case) to its entry and throws on duplicates; Inside only
    /// validates here, and its result is discarded. build.json is added with the hash of the file
    /// on disk, so the archive must carry an identical copy. A manifest that itself lists
    /// build.json makes the final Add throw.
    /// </summary>
    private static Dictionary<string, Item> BuildExpectedToolsMap(Recipe recipe, string packageDir, string buildJsonPath)
    {
        var expected = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in recipe.files)
        {
            Inside(packageDir, file.path);
            if (expected.ContainsKey(file.path))
                throw new InvalidDataException("Duplicate preparation entry.");
            expected.Add(file.path, file);
        }
        expected.Add("build.json", new Item { path = "build.json", sha256 = Launcher.Hash(buildJsonPath) });
        return expected;
    }

    /// <summary>
    /// Works in two phases. A single pass first validates every entry and plans its output path.
    /// Parallel workers then stream each planned entry to disk while hashing it, and the first
    /// failure stops them all.
    /// </summary>
    private static void ExtractVerifiedToolsArchive(string archive, ArchiveInfo info, Dictionary<string, Item> expected, string temporary, SetupProgress progress)
    {
        // Validate names, controlled paths, duplicates, lengths and declared manifest
        // coverage before extracting. Sequential reads satisfy DEFLATE order while
        // several streams hash disjoint files concurrently.
        var entries = new List<ArchiveEntryPlan>();
        // Parent folders are collected so they can all be created before any worker starts.
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long declared = 0;
        using (var zip = ZipFile.OpenRead(archive))
            for (int i = 0; i < zip.Entries.Count; i++)
            {
                var item = zip.Entries[i];
                var entryName = item.FullName;
                // Names must use forward slashes with no drive colon and no empty, "." or ".."
                // segment, must be expected, and must appear once. A folder entry such as "tools/"
                // ends in an empty segment, so the archive may contain only file entries.
                if (entryName.Contains("\\") || entryName.Contains(":") ||
                    entryName.Split('/').Any(x => x == "" || x == "." || x == "..") || !expected.ContainsKey(entryName) || !seen.Add(entryName))
                    throw new InvalidDataException("Unexpected preparation archive entry.");
                // Subtracting instead of adding keeps the running total from overflowing. Example:
                // with expandedBytes 100 and declared 70, an entry of 40 gives 70 > 60, so the
                // call throws.
                if (item.Length < 0 || declared > info.expandedBytes - item.Length)
                    throw new InvalidDataException("Preparation archive size differs.");
                var output = Inside(temporary, entryName);
                directories.Add(Path.GetDirectoryName(output));
                declared += item.Length;
                entries.Add(new ArchiveEntryPlan { Index = i, Name = entryName, Output = output,
                    Sha256 = expected[entryName].sha256, Length = item.Length });
            }
        // The declared lengths must add up exactly, and every expected name, including build.json,
        // must be present.
        if (declared != info.expandedBytes || seen.Count != expected.Count)
            throw new InvalidDataException("Incomplete preparation archive.");
        foreach (var d in directories) Directory.CreateDirectory(d);
        if (entries.Count == 0) return;
        // Uses the processor count capped at 8, at least 2, and never more than the entry count.
        // Example: 16 cores and 5 entries give min(max(2, 8), 5) = 5 workers; 1 core and 10
        // entries give 2.
        int workers = Math.Min(Math.Max(2, Math.Min(Environment.ProcessorCount, 8)), entries.Count);
        long extractedTotal = 0, verifiedTotal = 0, nextReportMs = 0;
        var sw = Stopwatch.StartNew();
        bool failed = false;
        try
        {
            // Each worker opens its own ZipArchive, because streams from one archive instance are
            // not meant for concurrent use. Worker k takes entries k, k + workers, k + 2·workers
            // and so on.
            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, delegate(int workerId)
            {
                var buffer = new byte[256 * 1024];
                var emptyTransformInput = new byte[0];
                try
                {
                    using (var sha = SHA256.Create())
                    using (var zip = ZipFile.OpenRead(archive))
                    {
                        // Once any worker has failed, the others stop taking new entries.
                        for (int n = workerId; n < entries.Count && !Volatile.Read(ref failed); n += workers)
                        {
                            var planned = entries[n];
                            var entry = zip.Entries[planned.Index];
                            if (entry.FullName != planned.Name) throw new InvalidDataException("Unexpected preparation archive entry.");
                            sha.Initialize();
                            long observedLength = 0;
                            using (var input = entry.Open())
                            using (var output = new FileStream(planned.Output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 256 * 1024))
                            {
                                int read;
                                while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    // Abandons the current entry mid-copy once a failure is
                                    // flagged; the partial file stays inside the temporary folder
                                    // that Prepare deletes.
                                    if (Volatile.Read(ref failed)) return;
                                    sha.TransformBlock(buffer, 0, read, null, 0);
                                    output.Write(buffer, 0, read);
                                    observedLength += read;
                                    long total = Interlocked.Add(ref extractedTotal, read);
                                    if (progress != null)
                                    {
                                        // The compare-exchange lets only one thread claim each 50
                                        // ms report slot. Expansion maps onto 0.03 to 0.20: half
                                        // the bytes done gives 0.03 + 0.17 × 0.5 = 0.115.
                                        long now = sw.ElapsedMilliseconds, scheduled = Interlocked.Read(ref nextReportMs);
                                        if (now >= scheduled && Interlocked.CompareExchange(ref nextReportMs, now + 50, scheduled) == scheduled)
                                            progress.Report(0.03 + 0.17 * total / Math.Max(1, info.expandedBytes), "Expanding temporary preparation tools...");
                                    }
                                }
                            }
                            // Finishes the running hash over everything read, then formats it as
                            // lowercase hex without dashes to match the manifest.
                            sha.TransformFinalBlock(emptyTransformInput, 0, 0);
                            var digest = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                            // Length and hash are checked only after the whole entry is written; a
                            // mismatch throws, which sets the failed flag in the catch below.
                            if (observedLength != planned.Length)
                                throw new InvalidDataException("Unexpected preparation archive entry size: " + planned.Name);
                            if (digest != planned.Sha256)
                                throw new InvalidDataException("Damaged preparation component: " + planned.Name);
                            Interlocked.Add(ref verifiedTotal, observedLength);
                        }
                    }
                }
                catch { Volatile.Write(ref failed, true); throw; }
            });
        }
        catch (AggregateException ex)
        {
            Volatile.Write(ref failed, true);
            // Rethrows the first worker exception with its original stack, so callers receive an
            // InvalidDataException or IOException rather than an AggregateException.
            if (ex.InnerExceptions.Count > 0) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
            throw;
        }
        // Every declared byte must have passed its size and hash check.
        if (verifiedTotal != info.expandedBytes) throw new InvalidDataException("Incomplete preparation archive.");
    }

    /// <summary>
    /// The order of steps matters: Package is switched only after the archive is fully verified,
    /// and it is switched back even on failure. Progress ends at 1.00 only when the build succeeds.
    /// </summary>
    internal static void Prepare(string gameDataDir, Action<string> report, SetupProgress progress = null)
    {
        if (progress != null) progress.Report(0.00, "Checking setup package...");
        var r = Load();
        var archive = Path.Combine(CompressedPackage, "tools.zip");
        var metadata = Path.Combine(CompressedPackage, "package.json");
        if (!File.Exists(archive) || !File.Exists(metadata))
            throw new FileNotFoundException("The compressed preparation tools are missing. Extract the complete player ZIP again.");
        var info = new JavaScriptSerializer().Deserialize<ArchiveInfo>(File.ReadAllText(metadata));
        if (info == null || info.format != 1 || info.expandedBytes < 0 || Launcher.Hash(archive) != info.sha256)
            throw new InvalidDataException("The compressed preparation tools are damaged. Extract the complete player ZIP again.");
        if (progress != null) progress.Report(0.03, "Expanding temporary preparation tools...");
        // Built from the cached recipe of the loose build.json, whose hash becomes the expected
        // hash of the archive's build.json.
        var expected = BuildExpectedToolsMap(r, CompressedPackage, Path.Combine(CompressedPackage, "build.json"));
        var localRoot = Path.Combine(Launcher.Root, ".local-build");
        Directory.CreateDirectory(localRoot);
        // Refuses a .local-build folder that is a symbolic link or junction, so temporary and
        // cache folders stay under the launcher folder.
        if ((File.GetAttributes(localRoot) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The local preparation folder must not be a link.");
        // A GUID gives every run its own extraction folder, and CreateNew in the workers relies on
        // that folder starting out empty.
        var temporary = Path.Combine(localRoot, "tools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            report("Expanding temporary preparation tools...");
            ExtractVerifiedToolsArchive(archive, info, expected, temporary, progress);
            // From here on, Load, Inside, Expand and Run resolve against the extracted copy,
            // including its build.json, which was checked to match the loose one.
            Package = temporary;
            // alreadyVerified is true because every file was hashed during extraction.
            PrepareExpanded(gameDataDir, report, progress == null ? null : progress.Range(0.20, 0.98), true);
        }
        finally
        {
            Package = CompressedPackage;
            // Cleanup failures are ignored and can leave a tools- folder under .local-build.
            try { Directory.Delete(temporary, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        if (progress != null) progress.Report(1.00, "Preparation finished.");
    }

    /// <summary>
    /// Installs each top-level file of the staged folder into bin through a temporary copy;
    /// subfolders are not copied. An existing file is swapped with File.Replace, and the old file
    /// is kept in a per-run backup folder that remains after success. If any step throws, installed
    /// files are undone in reverse order and the exception is rethrown.
    /// </summary>
    internal static void InstallStagedBin(string staged, string bin)
    {
        Directory.CreateDirectory(bin);
        string backup = null;
        var installed = new List<KeyValuePair<string, string>>();
        try
        {
            // Replace each file atomically after the complete stage already
            // exists. A crash leaves old readable files plus retained backups.
            foreach (var file in Directory.GetFiles(staged))
            {
                var name = Path.GetFileName(file);
                var destination = Path.Combine(bin, name);
                // The temporary copy sits in bin itself, so Replace and Move stay on one volume.
                var temporary = Path.Combine(bin, "." + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.Copy(file, temporary, true);
                    if (File.Exists(destination))
                    {
                        // A backup folder is created only when something is actually replaced. The
                        // UTC timestamp plus a GUID keeps runs from colliding.
                        if (backup == null)
                        {
                            var backupRoot = Path.Combine(Launcher.Root, "bin-backups");
                            Directory.CreateDirectory(backupRoot);
                            backup = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(backup);
                        }
                        var retained = Path.Combine(backup, name);
                        // Puts the new file in place and moves the previous one to the backup in a
                        // single call.
                        File.Replace(temporary, destination, retained);
                        installed.Add(new KeyValuePair<string, string>(destination, retained));
                    }
                    else
                    {
                        File.Move(temporary, destination);
                        installed.Add(new KeyValuePair<string, string>(destination, null));
                    }
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        catch
        {
            // Rollback deletes files that were new and restores replaced ones from their backups.
            // Errors here are swallowed so the original exception reaches the caller. The file
            // whose own step failed was never added to installed.
            for (var i = installed.Count - 1; i >= 0; i--)
            {
                var destination = installed[i].Key;
                var retained = installed[i].Value;
                try
                {
                    if (retained == null) { if (File.Exists(destination)) File.Delete(destination); }
                    else if (File.Exists(retained))
                    {
                        if (File.Exists(destination)) File.Replace(retained, destination, null);
                        else File.Move(retained, destination);
                    }
                }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// Runs the full build in a new work folder under .local-build and reports progress from 0 to 1
    /// within the range it is given. The steps are: checks, xex copy and region choice, source
    /// generation or reuse, per-unit cache lookup, compiling misses, linking, staging, installing
    /// and cleanup. A failure leaves the work folder and logs in place.
    /// </summary>
    private static void PrepareExpanded(string gameDataDir, Action<string> report, SetupProgress progress, bool alreadyVerified = false)
    {
        var r = Load();
        report("Checking bundled preparation tools...");
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int verified = 0;
        // Rejects duplicate manifest paths and requires every file to exist, with its hash
        // rechecked unless extraction already did that. This phase takes progress from 0 to 0.04.
        foreach (var f in r.files)
        {
            if (!seenFiles.Add(f.path)) throw new InvalidDataException("Duplicate portable package entry.");
            var path = Inside(Package, f.path);
            if (!File.Exists(path) || (!alreadyVerified && Launcher.Hash(path) != f.sha256)) throw new InvalidDataException("The release package is missing or damaged: " + f.path + ". Extract the player ZIP again.");
            verified++;
            if (progress != null) progress.Report(0.04 * verified / Math.Max(1, r.files.Length), "Checking preparation tools...");
        }
        var compiler = Inside(Package, r.compiler);
        var generator = Inside(Package, r.generator);
        // Inside is called first to validate the paths; the tools must also be manifest files so
        // their hashes were checked.
        if (!seenFiles.Contains(r.compiler) || !seenFiles.Contains(r.generator))
            throw new InvalidDataException("Unverified preparation tools.");
        // Runtime targets must be bare file names, so they land directly in the output folder.
        foreach (var f in r.runtimeFiles)
            if (!seenFiles.Contains(f.source) || Path.GetFileName(f.target) != f.target)
                throw new InvalidDataException("Unverified runtime payload.");

        var localRoot = Path.Combine(Launcher.Root, ".local-build");
        Directory.CreateDirectory(localRoot);
        if ((File.GetAttributes(localRoot) & FileAttributes.ReparsePoint) != 0) throw new IOException("The local preparation folder must not be a link.");
        var work = Path.Combine(localRoot, "prepare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var input = Path.Combine(work, "input"); Directory.CreateDirectory(input);
        // Hashes the installed xex, copies it, then rehashes the copy. The build and its stamp
        // therefore describe exactly the bytes that were used, and a change in between throws.
        var hash = Launcher.InstalledXexHash(gameDataDir);
        File.Copy(Path.Combine(gameDataDir, "default.xex"), Path.Combine(input, "default.xex"));
        if (Launcher.Hash(Path.Combine(input, "default.xex")) != hash) throw new IOException("Installed game executable changed during preparation.");
        var region = ResolveRegion(r, hash);
        // The xex hash names the build, as Ready reads it; the spec's "id" does not.
        var jp = hash == "80bc641d1eb4735d0b2bbe286585a9adb3a70ceb24982917622c9cf0d2c47d68";
        var exeName = jp ? "dwg2-jp.exe" : "dwg2.exe";
        var stampName = jp ? "portable-build-jp.txt" : "portable-build.txt";
        var configRel = region.config.Replace('\\', '/');
        var hostRel = region.hostLib.Replace('\\', '/');
        var config = Inside(Package, configRel);
        // Validates only that the path stays inside Package.
        Inside(Package, hostRel); // presence is verified below via the package manifest
        if (!seenFiles.Contains(configRel))
            throw new InvalidDataException("Unverified game configuration: " + configRel);
        if (!seenFiles.Contains(hostRel))
            throw new InvalidDataException("Unverified host library: " + hostRel);
        // The generator is run with work as its working folder and this copied config as its
        // argument.
        File.Copy(config, Path.Combine(work, "dwg2.toml"));
        var generated = Path.Combine(work, "generated");
        var objects = Path.Combine(work, "objects");
        Directory.CreateDirectory(objects);
        using (var cache = new LocalBuildCache(localRoot, generated, Package, report))
        {
            // The key combines a fixed tag, the xex hash, and path:hash for every codegen/ file
            // plus the region config. These are ordinally sorted so manifest order does not
            // matter, and a change to any of them forces a new generation.
            var generationParts = new[] { "generated-source-v1", hash }.Concat(
                r.files.Where(f => f.path.StartsWith("codegen/", StringComparison.Ordinal) || f.path.Equals(configRel, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.path, StringComparer.Ordinal).Select(f => f.path + ":" + f.sha256));
            var generationKey = LocalBuildCache.Key(generationParts.ToArray());
            bool generationReused = cache.RestoreGeneration(generationKey, generated);
            if (!generationReused)
            {
                report("Preparing your game locally...");
                var gp = new ProcessStartInfo(generator, Launcher.Quote(Path.Combine(work, "dwg2.toml"))) { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=work, RedirectStandardOutput=true, RedirectStandardError=true };
                // Uses the same restricted PATH as Run. The generator otherwise inherits the
                // launcher's environment, and it logs to work/generator.log instead of logs/.
                var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32");
                gp.EnvironmentVariables["PATH"] = Path.GetDirectoryName(generator) + Path.PathSeparator + Path.Combine(Package,"runtime") + (Directory.Exists(system) ? Path.PathSeparator + system : "");
                using (var log = new StreamWriter(Path.Combine(work,"generator.log")))
                using (var p = new Process())
                {
                    var gate = new object(); p.StartInfo=gp;
                    DataReceivedEventHandler write=(sender,e)=>{if(e.Data!=null)lock(gate)log.WriteLine(e.Data);};
                    p.OutputDataReceived+=write; p.ErrorDataReceived+=write;
                    p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // Same 15-minute limit as Run. The message points at work, which is deleted
                    // only after a successful build.
                    if(!p.WaitForExit(15*60*1000)){p.Kill();p.WaitForExit();throw new TimeoutException("Game preparation timed out. Your import is preserved. See "+work);}
                    p.WaitForExit(); if(p.ExitCode!=0)throw new InvalidOperationException("Could not prepare this game. Your import is preserved. See "+work);
                }
                cache.StoreGeneration(generationKey, generated);
            }
            else report("Reusing previously generated game source...");
            if (progress != null) progress.Report(0.08, "Checking cached game parts...");

            // Ordinal sorting keeps unit indices, object names and link order stable between runs.
            var sources = Directory.GetFiles(generated, "*.cpp"); Array.Sort(sources, StringComparer.Ordinal);
            // At least two generated .cpp files are required.
            if (sources.Length < 2) throw new InvalidDataException("The generator produced no complete game translation.");
            var pch = Path.Combine(objects, "game.pch");
            var headerDependency = Path.Combine(objects, "headers.d");
            // The prefix maps rewrite the per-run work and Package folders, both GUID-named, to
            // fixed names. This keeps those folder names out of compiled output, so objects
            // compiled in earlier runs can be reused.
            var common = r.compile.Select(x => Expand(x, work))
                .Concat(new[]{"-ffile-prefix-map="+work+"=DWG2-local","-ffile-prefix-map="+Package+"=DWG2-preparation"}).ToArray();
            // Writes the dependency list of the precompiled header source to objects/headers.d
            // under the target name "headers".
            Run("scan-headers", compiler, common.Concat(new[]{"-M","-MF",headerDependency,"-MT","headers","-x","c++-header",Path.Combine(generated,"dwg2_pch.h")}), work, report);
            var dependencies = cache.Dependencies(headerDependency, null);
            cache.SharedDependencies(dependencies);
            // Covers every toolchain/ file plus three runtime DLLs, by path and hash.
            var toolAndRuntime = LocalBuildCache.Key(r.files.Where(f=>
                f.path.StartsWith("toolchain/",StringComparison.Ordinal) ||
                f.path=="runtime/libc++.dll" || f.path=="runtime/libunwind.dll" || f.path=="runtime/libwinpthread-1.dll")
                .OrderBy(f=>f.path,StringComparer.Ordinal).Select(f=>f.path+":"+f.sha256).ToArray());
            var headerSet = LocalBuildCache.Key(r.files.Where(f=>f.path.StartsWith("include/",StringComparison.Ordinal) || f.path.StartsWith("headers/",StringComparison.Ordinal))
                .Select(f=>f.path).OrderBy(x=>x,StringComparer.Ordinal).Concat(Directory.GetFiles(generated,"*.h").Select(Path.GetFileName).OrderBy(x=>x,StringComparer.Ordinal)).ToArray());
            // Any change to the tools, the header name set, the raw compile templates or the
            // dependency key changes this context, and with it every unit key.
            var context = LocalBuildCache.Key("compile-cache-v1",toolAndRuntime,headerSet,string.Join("\n",r.compile),
                "stable-prefix-map-v1",LocalBuildCache.DependencyKey(dependencies));
            var outputs = new string[sources.Length];
            var keys = new string[sources.Length];
            var misses = new List<int>(); int hits = 0;
            var hitFlags = new bool[sources.Length];
            // Keying unchanged translation units reads the large generated game files,
            // so do it in parallel. Each index is owned by exactly one worker; outputs,
            // keys and hitFlags are pre-sized and never resized.
            int hashWorkers=Math.Max(2,Math.Min(Environment.ProcessorCount,16));
            // Each unit key is the context, the source file name and the hash of its contents.
            // Each index is written by exactly one iteration.
            Parallel.For(0,sources.Length,new ParallelOptions{MaxDegreeOfParallelism=hashWorkers},i=>{
                keys[i]=LocalBuildCache.Key(context,Path.GetFileName(sources[i]),cache.Hash(sources[i]));
                hitFlags[i]=cache.Reuse(keys[i],out outputs[i]);
            });
            // Tallied serially after the loop, so hits and misses need no locking; misses stay in
            // ascending index order.
            for(int i=0;i<sources.Length;i++) if(hitFlags[i]) hits++; else misses.Add(i);
            report("Build cache: reusing "+hits+" of "+sources.Length+" game parts; compiling "+misses.Count+".");
            // The precompiled header is built only when at least one unit must compile.
            if (misses.Count > 0) Run("prepare-headers", compiler, common.Concat(new[]{"-x","c++-header",Path.Combine(generated,"dwg2_pch.h"),"-o",pch}), work, report);
            // Objects are named by their index rather than by their source name.
            int completed = hits;
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = hashWorkers };
            Parallel.ForEach(misses, parallelOptions, i =>
            {
                // A missed unit compiles to objects/<index>.obj; hits keep the path Reuse returned
                // in outputs[i].
                var tempObject = Path.Combine(objects, i + ".obj");
                var tempDependency = Path.Combine(objects, i + ".d");
                outputs[i] = tempObject;
                Run("prepare-part-" + i, compiler, common.Concat(new[]{"-include-pch",pch,"-MD","-MF",tempDependency,"-MT","unit","-c",sources[i],"-o",tempObject}), work, report);
                // The new object is stored under its key together with the unit's dependencies
                // from its .d file, with the precompiled header passed alongside.
                cache.Store(keys[i], tempObject, cache.UnitDependencies(cache.Dependencies(tempDependency, pch)));
                int done = Interlocked.Increment(ref completed);
                if (progress != null) progress.Report(0.18 + 0.75 * done / sources.Length, "Preparing changed game parts...");
            });
            if (progress != null) progress.Report(0.94, "Linking updated game...");
            // The summary goes to work, which is deleted later, and a timestamped copy goes to
            // logs, which is kept.
            var summary = new { format = 1, generationReused, reusedUnits = hits, compiledUnits = misses.Count, totalUnits = sources.Length, compileContext = context, rebuiltSources = misses.Select(i=>Path.GetFileName(sources[i])).ToArray() };
            File.WriteAllText(Path.Combine(work,"build-cache-summary.json"),new JavaScriptSerializer().Serialize(summary));
            var logRoot=Path.Combine(Launcher.Root,"logs"); Directory.CreateDirectory(logRoot);
            File.WriteAllText(Path.Combine(logRoot,"build-cache-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".json"),new JavaScriptSerializer().Serialize(summary));
            var output = Path.Combine(work, "bin"); Directory.CreateDirectory(output);
            // Links objects in sorted source order, followed by the region's expanded link
            // arguments.
            Run("finish-game", compiler, outputs.Concat(RegionLinkTemplate(r, region).Select(x => Expand(x, work))).Concat(new[]{"-o",Path.Combine(output,exeName)}),work,report);
            if (progress != null) progress.Report(0.97, "Installing your game executable...");
            // File.Copy does not overwrite, so two runtime entries with the same target name make
            // this throw.
            foreach (var f in r.runtimeFiles) File.Copy(Inside(Package, f.source), Inside(output, f.target));
            // Stamp lines: buildId, xex hash, hash of the new executable. Ready compares all
            // three.
            File.WriteAllLines(Path.Combine(output, stampName), new[]{r.buildId, hash, Launcher.Hash(Path.Combine(output,exeName))});
            // Installing happens only after the executable, runtime files and stamp are all
            // staged.
            InstallStagedBin(output, Path.Combine(Launcher.Root, "bin"));
            if (progress != null) progress.Report(0.99, "Removing temporary preparation files...");
            report("Game prepared. Retained private build cache for future incremental updates.");
            // Only the work folder is removed; the cache under .local-build stays for the next
            // build.
            try { Directory.Delete(work, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (progress != null) progress.Report(1.00, "Game prepared.");
        }
    }
}
