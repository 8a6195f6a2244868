/*
 * Keeps an on-disk cache of generated C++ sources and compiled object files. The cache sits under
 * a versioned folder, and every path component is checked for links. StoreGeneration and
 * RestoreGeneration save and replay a whole generated-source set. Dependencies, DependencyKey,
 * Reuse and Store let one compile be skipped while its recorded inputs still hash the same. File
 * contents are kept as blobs named by their hash, and each JSON record carries a seal built with
 * Key, so an altered or mismatched record is rejected. Cache errors that CacheFault accepts are
 * reported and treated as a miss.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LocalBuildCache : IDisposable
{
    /// <summary>
    /// One serializer is shared by all instances, with its JSON length limit raised to 16 * 1024 *
    /// 1024 characters.
    /// </summary>
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    private readonly string root;
    private readonly string generated;
    private readonly string portable;
    private readonly Action<string> report;
    /// <summary>
    /// Held open with FileShare.None for the lifetime of the instance, so any other attempt to open
    /// the same cache.lock fails until Dispose.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// Memoized hashes keyed by full path; once a path has been hashed, later calls return that
    /// value even if the file changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> hashes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps dependency names such as G/x.h to their checked full paths.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> resolved = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dependency name to hash for inputs registered through SharedDependencies; Reuse compares
    /// against these instead of hashing the file again.
    /// </summary>
    private readonly Dictionary<string, string> shared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks parent, then creates the versioned root and its four subfolders, checking each one
    /// after it is created, and takes the lock file last.
    /// </summary>
    internal LocalBuildCache(string parent, string generatedRoot, string portableRoot, Action<string> log)
    {
        root = Path.Combine(parent, "compile-cache-v1");
        generated = Path.GetFullPath(generatedRoot);
        portable = Path.GetFullPath(portableRoot);
        report = log;
        Check(parent);
        Directory.CreateDirectory(root);
        Check(root);
        foreach (string part in new[] { "units", "objects", "generations", "blobs" })
        {
            string p = Path.Combine(root, part);
            Directory.CreateDirectory(p);
            Check(p);
        }
        string leaseFile = Path.Combine(root, "cache.lock");
        Check(leaseFile);
        lease = new FileStream(leaseFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public void Dispose()
    {
        lease.Dispose();
    }

    private static void Check(string path)
    {
        // Walks from the full path up through each ancestor to the drive root and throws if any
        // existing component is a reparse point, such as a symbolic link or junction. Components
        // that do not exist yet are skipped, so this can run before a file is created.
        for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
        {
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Build-cache paths must not be links: " + p);
        }
    }

    private static bool IsSha256Hex(string s)
    {
        // Only exactly 64 lowercase hex characters pass; uppercase digits fail, so each key
        // reaching At is a canonical hex string with no separators or dots.
        return s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }

    internal static string Key(params string[] parts)
    {
        // Each part is prefixed with its length so boundaries stay distinct: ("ab","c") becomes
        // "2:ab1:c" while ("a","bc") becomes "1:a2:bc". Null parts count as empty, and the result
        // is lowercase SHA-256 hex.
        string material = string.Concat(parts.Select(x => (x ?? "").Length + ":" + (x ?? "")));
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "").ToLowerInvariant();
    }

    internal string Hash(string path)
    {
        // Each path is hashed once per instance; later calls reuse the stored value.
        return hashes.GetOrAdd(Path.GetFullPath(path), Launcher.Hash);
    }

    private string At(string folder, string key, string suffix)
    {
        // Throws InvalidDataException, which CacheFault does not accept, so a malformed key
        // propagates instead of being logged as a miss.
        if (!IsSha256Hex(key)) throw new InvalidDataException("Invalid build cache key.");
        string path = Path.Combine(root, folder, key + suffix);
        Check(path);
        return path;
    }

    /// <summary>
    /// Writes through a hidden, uniquely named temp file in the destination's own folder, then
    /// swaps it in with File.Replace or File.Move, so the destination holds either the old file or
    /// the complete new one. The finally block removes the temp file whenever the write or the swap
    /// left it behind.
    /// </summary>
    private static void Atomic(string destination, Action<string> write)
    {
        Check(destination);
        string temp = Path.Combine(Path.GetDirectoryName(destination), "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            write(temp);
            if (File.Exists(destination))
                File.Replace(temp, destination, null);
            else
                File.Move(temp, destination);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Stores a copy of source under its own hash and returns that hash. An existing target whose
    /// contents still match is kept, and the copy is rehashed before being moved in, so contents
    /// that changed during the copy are not filed under the old digest.
    /// </summary>
    private string Blob(string folder, string source, string suffix)
    {
        string digest = Launcher.Hash(source);
        string target = At(folder, digest, suffix);
        if (!File.Exists(target) || Launcher.Hash(target) != digest)
        {
            try
            {
                Atomic(target, delegate(string temp)
                {
                    File.Copy(source, temp);
                    if (Launcher.Hash(temp) != digest) throw new IOException("Build cache copy changed.");
                });
            }
            catch (IOException)
            {
                // When writing fails but a target with the right hash now exists, for example one
                // placed by a parallel call for identical contents, the error is swallowed and
                // that blob is used.
                if (!File.Exists(target) || Launcher.Hash(target) != digest) throw;
            }
        }
        return digest;
    }

    private static bool CacheFault(Exception e)
    {
        // An AggregateException from Parallel counts only if it has at least one inner exception
        // and every inner one counts; an empty aggregate propagates.
        if (e is AggregateException aggregate) return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(CacheFault);
        return e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException;
    }

    private static bool IsBareFileName(string n)
    {
        // True only for a single name with no directory, drive or separator, so joining it to
        // destination yields a file directly inside that folder.
        return !string.IsNullOrEmpty(n) && n == Path.GetFileName(n) && n.IndexOfAny(new[] { '\\', '/', ':' }) < 0;
    }

    /// <summary>
    /// Validates the stored record and recomputes its seal, then rehashes every blob in parallel.
    /// Files are copied only when all blobs match; any miss returns false.
    /// </summary>
    internal bool RestoreGeneration(string key, string destination)
    {
        // Becomes true once copying starts; from then on errors propagate, because destination may
        // already hold some of the files.
        bool destructive = false;
        try
        {
            string file = At("generations", key, ".json");
            if (!File.Exists(file)) return false;
            Generation g = json.Deserialize<Generation>(File.ReadAllText(file));
            // At least three files are required, and the check after the seal makes them the header
            // plus two or more .cpp files.
            if (g == null || g.format != 1 || g.key != key || g.files == null || g.files.Length < 3) return false;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GeneratedFile f in g.files)
            {
                if (f == null || !IsBareFileName(f.name) || (!f.name.EndsWith(".cpp") && !f.name.EndsWith(".h")) || !names.Add(f.name) || !IsSha256Hex(f.hash))
                    return false;
            }
            // Recomputes the seal over the files in their stored order, so a reordered, renamed or
            // rehashed entry no longer matches.
            if (g.seal != Key(new[] { "generation-v1", key }.Concat(g.files.Select(f => f.name + ":" + f.hash)).ToArray()))
                return false;
            if (!names.Contains("dwg2_pch.h") || g.files.Count(x => x.name.EndsWith(".cpp")) < 2) return false;
            // Between 2 and 8 workers: 1 CPU gives 2, 4 gives 4, and 16 gives 8.
            int workers = Math.Max(2, Math.Min(Environment.ProcessorCount, 8));
            // Stays 1 while every blob checked so far is good. CompareExchange with equal values
            // is an atomic read that lets the remaining workers stop once one blob fails.
            int valid = 1;
            Parallel.ForEach(g.files, new ParallelOptions { MaxDegreeOfParallelism = workers }, delegate(GeneratedFile f)
            {
                if (Interlocked.CompareExchange(ref valid, 0, 0) == 0) return;
                string p = At("blobs", f.hash, ".blob");
                if (!File.Exists(p) || Launcher.Hash(p) != f.hash) Interlocked.Exchange(ref valid, 0);
            });
            if (valid == 0) return false;
            Directory.CreateDirectory(destination);
            destructive = true;
            Parallel.ForEach(g.files, new ParallelOptions { MaxDegreeOfParallelism = workers }, delegate(GeneratedFile f)
            {
                // With overwrite set to false, a file of the same name already in destination
                // makes the copy throw.
                File.Copy(At("blobs", f.hash, ".blob"), Path.Combine(destination, f.name), false);
            });
            return true;
        }
        catch (Exception e)
        {
            if (destructive || !CacheFault(e)) throw;
            report("Generated-source cache unavailable; preparing fresh source.");
            return false;
        }
    }

    internal void StoreGeneration(string key, string directory)
    {
        try
        {
            // Ordinal sorting fixes the file order, so the seal computed below matches the one
            // RestoreGeneration recomputes.
            string[] paths = Directory.GetFiles(directory).Where(p => p.EndsWith(".cpp") || p.EndsWith(".h")).OrderBy(p => p, StringComparer.Ordinal).ToArray();
            GeneratedFile[] files = new GeneratedFile[paths.Length];
            int workers = Math.Max(2, Math.Min(Environment.ProcessorCount, 8));
            Parallel.For(0, paths.Length, new ParallelOptions { MaxDegreeOfParallelism = workers }, i =>
            {
                // Each index writes only its own slot, so the array keeps the sorted order while
                // blobs are copied in parallel.
                files[i] = new GeneratedFile { name = Path.GetFileName(paths[i]), hash = Blob("blobs", paths[i], ".blob") };
            });
            var entry = new Generation { key = key, files = files };
            entry.seal = Key(new[] { "generation-v1", key }.Concat(files.Select(f => f.name + ":" + f.hash)).ToArray());
            string destination = At("generations", key, ".json");
            // The record goes to disk through Atomic, so a failed write leaves any earlier record
            // for this key in place.
            Atomic(destination, delegate(string p) { File.WriteAllText(p, json.Serialize(entry), new UTF8Encoding(false)); });
        }
        catch (Exception e)
        {
            if (!CacheFault(e)) throw;
            report("Could not retain generated-source cache; the game build can continue.");
        }
    }

    /// <summary>
    /// Turns a dependency name into a full path: G/ maps under the generated root and P/ under the
    /// portable root. Colons, backslashes, and empty, dot or dot-dot segments are refused, so
    /// G/a//b and P/../x both throw. Results are memoized, and null is tested before the lookup
    /// because ConcurrentDictionary rejects null keys.
    /// </summary>
    private string Resolve(string name)
    {
        string r;
        if (name != null && resolved.TryGetValue(name, out r)) return r;
        if (string.IsNullOrEmpty(name)) throw new InvalidDataException("Empty cache dependency.");
        string root;
        string rel;
        if (name.StartsWith("G/")) { root = generated; rel = name.Substring(2); }
        else if (name.StartsWith("P/")) { root = portable; rel = name.Substring(2); }
        else throw new InvalidDataException("Unknown cache dependency root.");
        if (rel.Length == 0 || rel.Contains(":") || rel.Contains("\\") || rel.Split('/').Any(x => x == "" || x == "." || x == ".."))
            throw new InvalidDataException("Unsafe cache dependency.");
        string path = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        Check(path);
        resolved.TryAdd(name, path);
        return path;
    }

    /// <summary>
    /// Reverses Resolve: with generated root C:\gen, C:\gen\sub\x.h becomes G/sub/x.h. The
    /// generated root is tried first. A separator is appended to the trimmed root, so C:\gen2\x.h
    /// does not match C:\gen, and paths under neither root throw.
    /// </summary>
    private string Name(string path)
    {
        path = Path.GetFullPath(path);
        foreach (string[] root in new[] { new[] { generated, "G/" }, new[] { portable, "P/" } })
        {
            if (path.StartsWith(root[0].TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return root[1] + path.Substring(root[0].TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }
        throw new InvalidDataException("Untracked compiler dependency outside bundled/generated files: " + path);
    }

    /// <summary>
    /// Parses a make-style dependency file into sorted, unique, hashed dependency names, leaving
    /// out the precompiled header pch.
    /// </summary>
    internal Dependency[] Dependencies(string depfile, string pch)
    {
        // Joins backslash-newline continuations so the whole rule reads as one line.
        string text = File.ReadAllText(depfile).Replace("\\\r\n", "").Replace("\\\n", "");
        // Text before the first colon is the rule target and is skipped.
        int c = text.IndexOf(':');
        if (c < 0) throw new InvalidDataException("Invalid compiler dependency file.");
        var raw = new List<string>();
        var cur = new StringBuilder();
        // Runs one step past the end, treating that position as a space, so the last token is
        // flushed.
        for (int i = c + 1; i <= text.Length; i++)
        {
            char ch = i == text.Length ? ' ' : text[i];
            if (ch == '\\' && i + 1 < text.Length && (char.IsWhiteSpace(text[i + 1]) || text[i + 1] == '\\' || text[i + 1] == '#' || text[i + 1] == ':' || text[i + 1] == '$'))
            { cur.Append(text[++i]); continue; }
            if (ch == '$' && i + 1 < text.Length && text[i + 1] == '$') { cur.Append('$'); i++; continue; }
            if (char.IsWhiteSpace(ch)) { if (cur.Length > 0) { raw.Add(cur.ToString()); cur.Clear(); } continue; }
            cur.Append(ch);
        }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string f in raw)
        {
            string full = Path.GetFullPath(f);
            if (pch != null && string.Equals(full, Path.GetFullPath(pch), StringComparison.OrdinalIgnoreCase)) continue;
            paths.Add(Name(full));
        }
        // A file that lists no tracked inputs is rejected rather than producing a dependency-free
        // unit.
        if (paths.Count == 0) throw new InvalidDataException("Compiler reported no tracked dependencies.");
        // Ordinal ordering keeps the array, and therefore DependencyKey, the same from run to run.
        return paths.OrderBy(x => x, StringComparer.Ordinal).Select(delegate(string n)
        {
            return new Dependency { path = n, hash = Hash(Resolve(n)) };
        }).ToArray();
    }

    internal static string DependencyKey(Dependency[] deps)
    {
        // The key depends on array order, so the same set in a different order gives a different
        // key.
        return Key(deps.Select(x => x.path + ":" + x.hash).ToArray());
    }

    /// <summary>
    /// Returns the cached object path only when the unit record is well formed, its seal matches,
    /// every dependency still has its recorded hash, and the object blob rehashes to objectHash.
    /// </summary>
    internal bool Reuse(string key, out string output)
    {
        output = null;
        try
        {
            string file = At("units", key, ".json");
            if (!File.Exists(file)) return false;
            Unit u;
            // Serializer calls here and in Store run under a lock on the shared instance.
            lock (json) u = json.Deserialize<Unit>(File.ReadAllText(file));
            if (u == null || u.format != 1 || u.key != key || !IsSha256Hex(u.objectHash) || u.dependencies == null || u.dependencies.Length == 0
                || u.dependencies.Any(d => d == null || string.IsNullOrEmpty(d.path) || !IsSha256Hex(d.hash)))
                return false;
            if (u.seal != Key("unit-v1", key, u.objectHash, DependencyKey(u.dependencies))) return false;
            foreach (Dependency d in u.dependencies)
            {
                string committed;
                // A dependency registered through SharedDependencies is compared against its
                // registered hash without reading the file.
                if (shared.TryGetValue(d.path, out committed))
                {
                    if (committed != d.hash) return false;
                    continue;
                }
                string p = Resolve(d.path);
                if (!File.Exists(p) || Hash(p) != d.hash) return false;
            }
            string obj = At("objects", u.objectHash, ".obj");
            if (!File.Exists(obj) || Launcher.Hash(obj) != u.objectHash) return false;
            output = obj;
            return true;
        }
        catch (Exception e)
        {
            if (!CacheFault(e)) throw;
            report("Ignoring an invalid cached game part; it will be rebuilt.");
            return false;
        }
    }

    /// <summary>
    /// Registers hashes for dependencies treated as shared; a later entry for the same path
    /// overwrites an earlier one.
    /// </summary>
    internal void SharedDependencies(Dependency[] deps)
    {
        foreach (Dependency d in deps) shared[d.path] = d.hash;
    }

    internal Dependency[] UnitDependencies(Dependency[] deps)
    {
        // Keeps only the dependencies not registered as shared.
        return deps.Where(d => !shared.ContainsKey(d.path)).ToArray();
    }

    /// <summary>
    /// Copies the object into the blob store and writes a sealed unit record through Atomic. The
    /// seal uses DependencyKey over dependencies in the given order, which is what Reuse
    /// recomputes.
    /// </summary>
    internal void Store(string key, string output, Dependency[] dependencies)
    {
        try
        {
            var u = new Unit { key = key, objectHash = Blob("objects", output, ".obj"), dependencies = dependencies };
            u.seal = Key("unit-v1", key, u.objectHash, DependencyKey(dependencies));
            string text;
            lock (json) text = json.Serialize(u);
            Atomic(At("units", key, ".json"), delegate(string p) { File.WriteAllText(p, text, new UTF8Encoding(false)); });
        }
        catch (Exception e)
        {
            if (!CacheFault(e)) throw;
            report("Could not cache a prepared game part; the completed build can still be installed.");
        }
    }
    /// <summary>
    /// Public fields with lowercase names, which JavaScriptSerializer maps directly to and from the
    /// JSON records.
    /// </summary>
    internal sealed class Dependency { public string path; public string hash; }
    internal sealed class Unit { public int format = 1; public string key; public string objectHash; public string seal; public Dependency[] dependencies; }
    internal sealed class GeneratedFile { public string name; public string hash; }
    internal sealed class Generation { public int format = 1; public string key; public string seal; public GeneratedFile[] files; }
}
