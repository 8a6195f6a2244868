    /*
     * Builds a local game executable from a bundled package and installs it into
     * Launcher.Root/bin. Prepare checks tools.zip against package.json and checks each archive
     * entry against the hashes in build.json while expanding it into a temporary folder. It then
     * points the static Package field at that folder, calls PrepareExpanded, and restores Package
     * in a finally block. PrepareExpanded generates or restores the game source through
     * LocalBuildCache, compiles only the translation units whose cache keys miss, links, copies
     * the runtime files and writes a marker. It then swaps the finished folder into place. Ready
     * reads that marker to decide whether the existing build still matches the package.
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
    using System.Windows.Forms;

    internal static class PortableBuild {
        /// <summary>
        /// Fixed location of the shipped package, where tools.zip, package.json and the outer
        /// build.json are read.
        /// </summary>
        static readonly string CompressedPackage = Path.Combine(Launcher.Root, "preparation");
        /// <summary>
        /// Load, Expand, Run and PrepareExpanded all read this shared static, so during preparation
        /// they work against the expanded tools folder instead of the compressed package.
        /// </summary>
        static string Package = CompressedPackage;
        /// <summary>
        /// Deserialized from build.json by property name, so the lowercase names must match the
        /// JSON keys; sha256 is compared as an exact string against computed hashes, so its case
        /// matters.
        /// </summary>
        internal sealed class Item { public string path {get;set;} public string sha256 {get;set;} }
        internal sealed class RuntimeItem { public string source {get;set;} public string target {get;set;} }
        /// <summary>
        /// compile and link hold argument templates that may contain {portable} and {generated}
        /// placeholders; compiler and generator are package-relative paths that are checked against
        /// files later.
        /// </summary>
        internal sealed class Recipe { public int format {get;set;} public string buildId {get;set;} public string compiler {get;set;} public string generator {get;set;} public string[] compile {get;set;} public string[] link {get;set;} public Item[] files {get;set;} public RuntimeItem[] runtimeFiles {get;set;} }
        /// <summary>
        /// expandedBytes is the total uncompressed size of all archive entries, and extraction must
        /// reach it exactly.
        /// </summary>
        internal sealed class ArchiveInfo { public int format {get;set;} public string sha256 {get;set;} public long expandedBytes {get;set;} }

        /// <summary>
        /// Resolves a package-relative path under root and accepts only strict descendants; for
        /// example, root C:\a with "../b" resolves to C:\b and throws, and "." resolves to C:\a
        /// itself, which also fails the prefix test.
        /// </summary>
        static string Inside(string root, string relative) {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid portable package path.");
            var p=Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The appended separator stops a sibling such as C:\ab from passing as inside C:\a,
            // and the comparison ignores case.
            if (!p.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Portable package path escapes its folder.");
            return p;
        }
        /// <summary>
        /// Reads build.json from whatever Package currently points at, so the recipe loaded inside
        /// PrepareExpanded is the copy taken from the verified archive.
        /// </summary>
        static Recipe Load() {
            var path=Path.Combine(Package, "build.json"); if(!File.Exists(path)) throw new FileNotFoundException("Extract the entire player ZIP beside DWG2R.exe. Its preparation folder is required.");
            // The default JSON length limit is raised to 16 MiB so that a large file list still
            // deserializes.
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            var recipe=serializer.Deserialize<Recipe>(File.ReadAllText(path));
            // compiler and generator are not validated here; PrepareExpanded requires them to
            // appear in the file list.
            if(recipe==null || recipe.format!=1 || string.IsNullOrWhiteSpace(recipe.buildId) || recipe.files==null || recipe.compile==null || recipe.link==null || recipe.runtimeFiles==null) throw new InvalidDataException("Unsupported portable build package.");
            return recipe;
        }
        /// <summary>
        /// Returns true only when the marker and dwg2.exe exist and every runtime target exists.
        /// The marker must have exactly three lines: the current buildId, the fixed constant, and
        /// the hash of the present dwg2.exe. Load throws rather than returning false when
        /// build.json is missing.
        /// </summary>
        internal static bool Ready() {
            var marker=Path.Combine(Launcher.Root,"bin","portable-build.txt");
            if(!File.Exists(marker) || !File.Exists(Path.Combine(Launcher.Root,"bin","dwg2.exe"))) return false;
            var recipe=Load(); var lines=File.ReadAllLines(marker);
            if(lines.Length!=3 || lines[0]!=recipe.buildId || lines[1]!="0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b" || lines[2]!=Launcher.Hash(Path.Combine(Launcher.Root,"bin","dwg2.exe"))) return false;
            // Inside throws on a target that would leave bin, so a bad recipe surfaces as an
            // exception here.
            return recipe.runtimeFiles.All(f=>File.Exists(Inside(Path.Combine(Launcher.Root,"bin"),f.target)));
        }
        /// <summary>
        /// Replaces the placeholders and then turns every backslash in the whole argument into a
        /// forward slash; for example, with Package C:\p, "-I{portable}\include" becomes
        /// "-IC:/p/include".
        /// </summary>
        static string Expand(string text, string work) { return text.Replace("{portable}", Package).Replace("{generated}", Path.Combine(work, "generated")).Replace('\\', '/'); }
        // Response files avoid any shell/double-expansion step while preserving spaces in local paths.
        static string ResponseQuote(string text) { return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        static void Run(string name, string exe, IEnumerable<string> arguments, string work, Action<string> report) {
            // Any name other than the two listed gets the generic message.
            report(name=="finish-game" ? "Finalizing your game..." : name=="prepare-headers" ? "Preparing game resources..." : "Preparing your game...");
            var logDirectory=Path.Combine(work,"logs"); Directory.CreateDirectory(logDirectory);
            // The encoding is UTF-8 without a byte-order mark, so no extra bytes precede the first
            // argument.
            var response=Path.Combine(logDirectory,name+".rsp"); File.WriteAllLines(response,arguments.Select(ResponseQuote).ToArray(),new UTF8Encoding(false));
            var start=new ProcessStartInfo(exe,"@"+Launcher.Quote(response)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=work,RedirectStandardOutput=true,RedirectStandardError=true};
            // PATH is replaced rather than extended, so DLLs resolve only from the tool's own
            // folder, the package runtime folder and System32.
            start.EnvironmentVariables["PATH"]=Path.GetDirectoryName(exe)+";"+Path.Combine(Package,"runtime")+";"+Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32");
            // A globally valid Visual Studio environment can otherwise make clang invoke
            // link.exe or resolve another active architecture. The response file is
            // authoritative for this release toolchain.
            foreach(var variable in new[] { "INCLUDE", "LIB", "LIBPATH", "CPATH", "CPLUS_INCLUDE_PATH", "C_INCLUDE_PATH", "CL", "_CL_", "LINK", "_LINK_", "COMPILER_PATH", "GCC_EXEC_PREFIX", "SDKROOT" }) start.EnvironmentVariables.Remove(variable);
            // Temporary files land inside the work folder, which is deleted after a successful
            // preparation.
            var temporary=Path.Combine(work,"temp"); Directory.CreateDirectory(temporary); start.EnvironmentVariables["TEMP"]=temporary; start.EnvironmentVariables["TMP"]=temporary;
            using(var writer=new StreamWriter(Path.Combine(logDirectory,name+".log"),false,new UTF8Encoding(false)))
            using(var process=new Process()) {
                // Output and error callbacks can run on different threads, so the lock keeps the
                // two from writing to the StreamWriter at the same time.
                var gate=new object(); process.StartInfo=start;
                DataReceivedEventHandler collect=delegate(object sender,DataReceivedEventArgs e){ if(e.Data!=null) lock(gate) writer.WriteLine(e.Data); };
                process.OutputDataReceived+=collect; process.ErrorDataReceived+=collect;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // 900000 ms is a 15-minute limit per tool run; the process is killed and awaited
                // before the exception is thrown.
                if(!process.WaitForExit(900000)) { process.Kill(); process.WaitForExit(); throw new TimeoutException(name+" timed out. Your game and previous build are preserved. See "+logDirectory); }
                // After a timed wait succeeds, the parameterless WaitForExit also waits for the
                // redirected streams to drain, so the log is complete before the writer is
                // disposed.
                process.WaitForExit(); if(process.ExitCode!=0) throw new InvalidOperationException(name+" failed. Your game and previous build are preserved. See "+Path.Combine(logDirectory,name+".log"));
            }
        }
        /// <summary>
        /// Reports 0 to 0.2 of the progress range itself and hands 0.2 to 0.98 to PrepareExpanded.
        /// </summary>
        internal static void Prepare(Action<string> report, SetupProgress progress=null) {
            if(progress!=null) progress.Report(0.000,"Checking setup package...");
            var recipe=Load();
            // Preparation tools are distributed as one compressed archive that is verified
            // and expanded into a temporary folder for each preparation.
            var archive=Path.Combine(CompressedPackage,"tools.zip"); var archiveInfoPath=Path.Combine(CompressedPackage,"package.json");
            if(!File.Exists(archive) || !File.Exists(archiveInfoPath)) throw new FileNotFoundException("The compressed preparation tools are missing. Extract the complete player ZIP again.");
            var archiveInfo=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ArchiveInfo>(File.ReadAllText(archiveInfoPath));
            // The archive hash must match package.json exactly, and a negative expected size is
            // rejected before any entry is read.
            if(archiveInfo==null || archiveInfo.format!=1 || archiveInfo.expandedBytes<0 || Launcher.Hash(archive)!=archiveInfo.sha256) throw new InvalidDataException("The compressed preparation tools are damaged. Extract the complete player ZIP again.");
            if(progress!=null) progress.Report(0.030,"Expanding temporary preparation tools...");
            // build.json lists every preparation input. The bundled compiler, generator,
            // runtime, headers and generated-source templates must all be part of the
            // verified archive.
            var expected=new Dictionary<string,Item>(StringComparer.OrdinalIgnoreCase);
            // Inside is called only for its checks, and its result is discarded; a duplicate path
            // differing only in case is also rejected.
            foreach(var f in recipe.files) { Inside(CompressedPackage,f.path); if(expected.ContainsKey(f.path)) throw new InvalidDataException("Duplicate preparation entry."); expected.Add(f.path,f); }
            // The archive must also carry build.json with the same hash as the outer copy, so the
            // recipe read after expansion equals the one validated here. If the file list already
            // names build.json, Add throws.
            expected.Add("build.json", new Item { path = "build.json", sha256 = Launcher.Hash(Path.Combine(CompressedPackage, "build.json")) });
            // Kept outside the install folder contents so backups of bin never include extraction
            // or intermediates.
            var preparationRoot=Path.Combine(Launcher.Root,".local-build"); Directory.CreateDirectory(preparationRoot);
            // Never follow a link here: its child path is derived from the archive TOC.
            if((File.GetAttributes(preparationRoot)&FileAttributes.ReparsePoint)!=0) throw new IOException("The local preparation folder must not be a link.");
            // Never assign bytes from ZipArchive.FullName to a trusted runtime path. This
            // transaction-local tool folder is removed after preparation.
            var tools=Path.Combine(preparationRoot,"tools-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tools);
            // Everything through PrepareExpanded runs inside this try, so Package is restored and
            // the tools folder is removed even when a check or build step throws.
            try {
            report("Expanding temporary preparation tools...");
            // Running total of decompressed bytes across all entries, checked against
            // expandedBytes.
            long written=0;
            var seenTables=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The buffer is shared by every entry, and the HashSet avoids repeated CreateDirectory
            // calls. nextReport throttles progress updates to at most one every 50 ms.
            var buffer=new byte[65536]; var empty=new byte[0]; var createdDirectories=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var reported=Stopwatch.StartNew(); long nextReport=0;
            using(var sha=SHA256.Create()) using(var archiveStream=ZipFile.OpenRead(archive)) {
                foreach(var entry in archiveStream.Entries) {
                    var name=entry.FullName;
                    // ZIP data is a table of contents, not a trusted filesystem request.
                    bool safe=!name.Contains("\\") && !name.Contains(":")
                        && !name.Split('/').Any(x=>x=="" || x=="." || x=="..");
                    if(!safe || !expected.ContainsKey(name) || !seenTables.Add(name)) throw new InvalidDataException("Unexpected preparation archive entry.");
                    // Stop before decompressing forged/huge data beyond the recorded package size.
                    if(entry.Length<0 || written>archiveInfo.expandedBytes-entry.Length) throw new InvalidDataException("Preparation archive size differs.");
                    // Inside confirms again that the destination stays under the tools folder.
                    var destination=Inside(tools,name); var directory=Path.GetDirectoryName(destination);
                    if(createdDirectories.Add(directory)) Directory.CreateDirectory(directory);
                    // Initialize resets the shared hash object for each entry.
                    sha.Initialize(); long extracted=0;
                    // CreateNew fails rather than overwriting if a file already exists at the
                    // destination.
                    using(var input=entry.Open()) using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write)) {
                        int n;
                        // Each block is hashed and written in one pass. Progress maps written
                        // bytes onto 0.03 to 0.20; for example, 500 of 1000 bytes gives 0.115, and
                        // Math.Max prevents division by zero when expandedBytes is 0.
                        while((n=input.Read(buffer,0,buffer.Length))>0) { sha.TransformBlock(buffer,0,n,null,0); output.Write(buffer,0,n); written+=n; extracted+=n; if(progress!=null && reported.ElapsedMilliseconds>=nextReport) { nextReport=reported.ElapsedMilliseconds+50; progress.Report(0.030+0.17*written/Math.Max(1L,archiveInfo.expandedBytes),"Expanding temporary preparation tools..."); } }
                    }
                    // Closing with an empty final block finishes the digest, which is then
                    // formatted as lowercase hex without dashes to match the recipe's format.
                    sha.TransformFinalBlock(empty,0,0); var actual=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
                    // Both checks run after the file is written; on failure the finally block
                    // deletes the whole tools folder.
                    if(extracted!=entry.Length) throw new InvalidDataException("Unexpected preparation archive entry size: "+name); if(actual!=expected[name].sha256) throw new InvalidDataException("Damaged preparation component: "+name);
                }
            }
            // Every expected entry, build.json included, must have appeared once, and the byte
            // total must equal the recorded size exactly.
            if(written!=archiveInfo.expandedBytes || seenTables.Count!=expected.Count) throw new InvalidDataException("Incomplete preparation archive.");
            // alreadyVerified is true because each expanded file was hashed during extraction, so
            // PrepareExpanded only checks that the files exist.
            Package=tools; PrepareExpanded(report, progress==null?null:progress.Range(0.200,0.980), true);
            } finally { Package=CompressedPackage; try { Directory.Delete(tools,true); } catch(IOException) { } catch(UnauthorizedAccessException) { } }
            if(progress!=null) progress.Report(1,"Preparation finished.");
        }
        /// <summary>
        /// With alreadyVerified false it would hash every package file itself; the run works in a
        /// fresh folder and ends by replacing Launcher.Root/bin.
        /// </summary>
        static void PrepareExpanded(Action<string> report, SetupProgress progress, bool alreadyVerified=false) {
            var recipe=Load();
            report("Checking bundled preparation tools...");
            // The set of listed paths, used below to require that the compiler, generator, runtime
            // sources and configuration were all declared in the recipe.
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int checkedFiles=0;
            foreach(var f in recipe.files) {
                if(!seen.Add(f.path)) throw new InvalidDataException("Duplicate portable package entry.");
                // Existence is always checked; the hash comparison is skipped when the caller has
                // already verified the files.
                var p=Inside(Package,f.path); if(!File.Exists(p) || (!alreadyVerified && Launcher.Hash(p)!=f.sha256)) throw new InvalidDataException("The release package is missing or damaged: "+f.path+". Extract the player ZIP again.");
                // Uses the first 0.04 of this method's progress range.
                checkedFiles++; if(progress!=null) progress.Report(0.040*checkedFiles/Math.Max(1,recipe.files.Length),"Checking preparation tools...");
            }
            var compiler=Inside(Package,recipe.compiler); var generator=Inside(Package,recipe.generator);
            // Inside has already rejected escaping paths; this also requires both tools to be
            // listed files, compared without regard to case.
            if(!seen.Contains(recipe.compiler) || !seen.Contains(recipe.generator)) throw new InvalidDataException("Unverified preparation tools.");
            // Runtime targets must be bare file names: "a.dll" passes, while "sub/a.dll" fails.
            foreach(var f in recipe.runtimeFiles) if(!seen.Contains(f.source) || Path.GetFileName(f.target)!=f.target) throw new InvalidDataException("Unverified runtime payload.");

            // Work entirely in a temporary folder, then replace the complete program folder.
            // A launchable bin folder exists only after every component, runtime DLL and marker is complete.
            // Keep all preparation-only extraction and intermediates out of installation backups.
            var preparationRoot=Path.Combine(Launcher.Root,".local-build"); Directory.CreateDirectory(preparationRoot);
            if((File.GetAttributes(preparationRoot)&FileAttributes.ReparsePoint)!=0) throw new IOException("The local preparation folder must not be a link.");
            // A fresh GUID-named folder per run, so runs never share intermediates.
            var work=Path.Combine(preparationRoot,"prepare-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
            // File.Copy throws if the imported default.xex is missing.
            var input=Path.Combine(work,"input"); Directory.CreateDirectory(input); File.Copy(Path.Combine(Launcher.Game,"default.xex"),Path.Combine(input,"default.xex"));
            // The configuration must come from the declared file list.
            var configuration=Inside(Package,"config/dwg2.toml"); if(!seen.Contains("config/dwg2.toml")) throw new InvalidDataException("Unverified game configuration.");
            File.Copy(configuration,Path.Combine(work,"dwg2.toml"));
            // objects holds this run's precompiled header, dependency files and newly compiled
            // .obj files.
            var generated=Path.Combine(work,"generated"); var objects=Path.Combine(work,"objects"); Directory.CreateDirectory(objects);

            // The cache lives in the preparation root, so it outlives the per-run work folder; it
            // is disposed when preparation finishes.
            using(var cache=new LocalBuildCache(preparationRoot, generated, Package, report)) {
            // The generated .cpp text depends on the verified template, default.xex and
            // dwg2.toml. Compiler hashes are excluded so a compiler-only update keeps it.
            var generatorInput=Launcher.Hash(Path.Combine(input,"default.xex"));
            // The key combines a version tag, the default.xex hash and sorted path:hash pairs of
            // the codegen/ and config/ files. It is built again, identically, for StoreGeneration,
            // and the two expressions must stay the same for a stored generation to be found.
            var sourceFromCache=cache.RestoreGeneration(LocalBuildCache.Key(new[]{"generated-source-v1",generatorInput}.Concat(recipe.files.Where(f=>f.path.StartsWith("codegen/",StringComparison.Ordinal)||f.path.StartsWith("config/",StringComparison.Ordinal)).OrderBy(f=>f.path,StringComparer.Ordinal).Select(f=>f.path+":"+f.sha256)).ToArray()),generated);
            if(!sourceFromCache) {
            report("Preparing your game locally...");
            // Unlike Run, the generator gets its single argument directly with no response file,
            // and only PATH is overridden in its environment.
            var start=new ProcessStartInfo(generator,Launcher.Quote(Path.Combine(work,"dwg2.toml"))) { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=work, RedirectStandardOutput=true, RedirectStandardError=true };
            start.EnvironmentVariables["PATH"]=Path.GetDirectoryName(generator)+";"+Path.Combine(Package,"runtime")+";"+Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32");
            using(var writer=new StreamWriter(Path.Combine(work,"generator.log")))
            using(var process=new Process()) {
                var gate=new object(); process.StartInfo=start;
                DataReceivedEventHandler collect=delegate(object sender,DataReceivedEventArgs e){ if(e.Data!=null) lock(gate) writer.WriteLine(e.Data); };
                process.OutputDataReceived+=collect; process.ErrorDataReceived+=collect;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Uses the same 15-minute limit as Run.
                if(!process.WaitForExit(900000)) { process.Kill(); process.WaitForExit(); throw new TimeoutException("Game preparation timed out. Your import is preserved. See "+work); }
                process.WaitForExit(); if(process.ExitCode!=0) throw new InvalidOperationException("Could not prepare this game. Your import is preserved. See "+work);
            }
            cache.StoreGeneration(LocalBuildCache.Key(new[]{"generated-source-v1",generatorInput}.Concat(recipe.files.Where(f=>f.path.StartsWith("codegen/",StringComparison.Ordinal)||f.path.StartsWith("config/",StringComparison.Ordinal)).OrderBy(f=>f.path,StringComparer.Ordinal).Select(f=>f.path+":"+f.sha256)).ToArray()),generated);
            }
            else report("Reusing previously generated game source...");

            // Incremental per-translation-unit build. The compile key covers the toolchain,
            // the header set, the exact flags, the shared precompiled-header dependencies and
            // each generated source. A failed game link still retains every stored object.
            if(progress!=null) progress.Report(0.080,"Checking cached game parts...");
            // The ordinal sort keeps each index tied to the same file across runs; object files
            // and progress are numbered by that index.
            var sources=Directory.GetFiles(generated,"*.cpp"); Array.Sort(sources,StringComparer.Ordinal);
            // Fewer than two .cpp files is treated as a failed generation.
            if(sources.Length<2) throw new InvalidDataException("The generator produced no complete game translation.");
            var pch=Path.Combine(objects,"game.pch"); var dependencyFile=Path.Combine(objects,"headers.d");
            // The prefix maps replace the random work and package folder paths in compiler output
            // with fixed names.
            var common=recipe.compile.Select(x=>Expand(x,work)).Concat(new[] { "-ffile-prefix-map="+work+"=DWG2-local", "-ffile-prefix-map="+Package+"=DWG2-preparation" }).ToArray();
            // -M only writes the header dependencies of dwg2_pch.h to headers.d. This scan runs on
            // every build, even when every part will be reused.
            Run("scan-headers",compiler,common.Concat(new[] { "-M","-MF",dependencyFile,"-MT","headers","-x","c++-header", Path.Combine(generated,"dwg2_pch.h") }),work,report);
            // The parsed precompiled-header dependency list feeds the context key below through
            // DependencyKey.
            var precompiled=cache.Dependencies(dependencyFile,null);
            cache.SharedDependencies(precompiled);
            // Tie every object to the exact same expanded compiler runtime, headers and
            // generated sources. Tool paths and captured working directories are excluded.
            var toolchain=LocalBuildCache.Key(recipe.files.Where(f=>f.path.StartsWith("toolchain/",StringComparison.Ordinal)||f.path=="runtime/libc++.dll"||f.path=="runtime/libunwind.dll"||f.path=="runtime/libwinpthread-1.dll").OrderBy(f=>f.path,StringComparer.Ordinal).Select(f=>f.path+":"+f.sha256).ToArray());
            // Only file names enter this key, the package include/ and headers/ paths and the
            // generated .h names, not their contents.
            var inputTree=LocalBuildCache.Key(recipe.files.Where(f=>f.path.StartsWith("include/",StringComparison.Ordinal)||f.path.StartsWith("headers/",StringComparison.Ordinal)).Select(f=>f.path).OrderBy(x=>x,StringComparer.Ordinal).Concat(Directory.GetFiles(generated,"*.h").Select(Path.GetFileName).OrderBy(x=>x,StringComparer.Ordinal)).ToArray());
            // The unexpanded compile templates are joined, so placeholder text rather than
            // machine-specific paths enters the key.
            var context=LocalBuildCache.Key(new[]{"compile-cache-v1",toolchain,inputTree,string.Join("\n",recipe.compile),"stable-prefix-map-v1",LocalBuildCache.DependencyKey(precompiled)});
            var outputs=new string[sources.Length]; var keys=new string[sources.Length]; var misses=new List<int>(); int hits=0;
            var hitFlags=new bool[sources.Length];
            // Clamped to between 2 and 8: one core gives 2, four give 4, sixteen give 8.
            int processors=Math.Max(2,Math.Min(Environment.ProcessorCount,8));
            // Each iteration writes only its own index in keys, outputs and hitFlags, so the
            // arrays need no lock; on a hit, Reuse sets outputs[i].
            Parallel.For(0,sources.Length,new ParallelOptions { MaxDegreeOfParallelism=processors },delegate(int i){
                keys[i]=LocalBuildCache.Key(new[]{context,Path.GetFileName(sources[i]),cache.Hash(sources[i])});
                hitFlags[i]=cache.Reuse(keys[i],out outputs[i]);
            });
            // Counting happens sequentially after the parallel loop, which leaves misses in
            // ascending index order.
            for(int i=0;i<sources.Length;i++) { if(hitFlags[i]) hits++; else misses.Add(i); }
            report("Build cache: reusing "+hits+" of "+sources.Length+" game parts; compiling "+misses.Count+".");
            // Construct the PCH first unless every part is already current.
            if(misses.Count>0) Run("prepare-headers",compiler,common.Concat(new[] { "-x","c++-header", Path.Combine(generated,"dwg2_pch.h"), "-o", pch }),work,report);
            // Starts at hits, so progress counts reused parts as already done.
            int completed=hits;
            Parallel.ForEach(misses,new ParallelOptions { MaxDegreeOfParallelism=processors },delegate(int i){
                // Each miss gets an index-named object and dependency file, and outputs[i] now
                // points at the new object.
                var obj=Path.Combine(objects,i+".obj"); var dep=Path.Combine(objects,i+".d"); outputs[i]=obj;
                Run("prepare-part-"+i,compiler,common.Concat(new[] { "-include-pch", pch, "-MD", "-MF", dep, "-MT", "unit", "-c", sources[i], "-o", obj }),work,report);
                // The object is stored as soon as it compiles, so it survives a later failure
                // elsewhere. A throw in any iteration surfaces from Parallel.ForEach as an
                // AggregateException.
                cache.Store(keys[i],obj,cache.UnitDependencies(cache.Dependencies(dep,pch)));
                int n=Interlocked.Increment(ref completed);
                // Maps finished parts onto 0.18 to 0.93; for example, 5 of 10 gives 0.555.
                if(progress!=null) progress.Report(0.180+0.750*n/sources.Length,"Preparing changed game parts...");
            });
            if(progress!=null) progress.Report(0.940,"Linking updated game...");

            // The same summary is written into the work folder, which is deleted later, and into
            // Launcher.Root/logs under a UTC timestamp name.
            var summary=new { format=1, generationReused=sourceFromCache, reused=hits, compiled=misses.Count, total=sources.Length, compileContent=context, misses=misses.Select(i=>Path.GetFileName(sources[i])).ToArray() };
            File.WriteAllText(Path.Combine(work,"build-cache-summary.json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(summary));
            var logDirectory=Path.Combine(Launcher.Root,"logs"); Directory.CreateDirectory(logDirectory); File.WriteAllText(Path.Combine(logDirectory,"build-cache-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(summary));

            var bin=Path.Combine(work,"bin"); Directory.CreateDirectory(bin);
            // Objects are passed in source order, reused and new ones mixed, followed by the
            // expanded link arguments.
            Run("finish-game",compiler,outputs.Concat(recipe.link.Select(x=>Expand(x,work))).Concat(new[] { "-o",Path.Combine(bin,"dwg2.exe") }),work,report);
            if(progress!=null) progress.Report(0.970,"Installing your game executable...");
            // File.Copy does not overwrite, so two runtime entries with the same target throw.
            foreach(var f in recipe.runtimeFiles) File.Copy(Inside(Package,f.source),Inside(bin,f.target));
            // Uses the same three-line layout that Ready checks, with the hash of the freshly
            // linked executable.
            File.WriteAllLines(Path.Combine(bin,"portable-build.txt"),new[] { recipe.buildId, "0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b", Launcher.Hash(Path.Combine(bin,"dwg2.exe")) });
            var target=Path.Combine(Launcher.Root,"bin"); string backup=null;
            // The current bin is moved to a uniquely named backup folder; backups are not deleted
            // here.
            if(Directory.Exists(target)) { var folder=Path.Combine(Launcher.Root,"bin-backups"); Directory.CreateDirectory(folder); backup=Path.Combine(folder,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")); Directory.Move(target,backup); }
            // If the move fails, the backup is put back only when no bin folder exists, and the
            // error is rethrown.
            try { Directory.Move(bin,target); }
            catch { if(backup!=null && !Directory.Exists(target)) Directory.Move(backup,target); throw; }
            if(progress!=null) progress.Report(0.990,"Removing temporary preparation files...");
            report("Game prepared. Retained private build cache for future incremental updates.");
            // A failed delete is ignored and leaves the work folder behind; the cache is kept
            // because it sits beside work rather than inside it.
            try { Directory.Delete(work,true); } catch(IOException) { } catch(UnauthorizedAccessException) { }
            if(progress!=null) progress.Report(1,"Game prepared.");
            }
        }
    }
