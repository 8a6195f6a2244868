/*
 * Makes the stand-in inputs the launcher needs here, from the stand-ins in stubs/:
 *   stub-tools make-package DIR [--region ID=SHA256]...
 *     writes DIR/preparation/{tools.zip, package.json, build.json}: the stand-in generator and
 *     toolchain, the adapter (004_part) as the recipe's generator, and stubs/package/, hashed as
 *     PortableBuild checks them. Regions: usa and jp at the supported hashes, plus any given.
 *   stub-tools make-disc FILE.iso [XEX]
 *     writes a made-up Xbox disc image in the layout Disc reads, with default.xex (XEX, or made-up
 *     bytes), media files in a subfolder and a $SystemUpdate folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class StubTools
{
    static string Hash(byte[] data)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static void MakePackage(string root, IEnumerable<string> extraRegions)
    {
        var here = AppDomain.CurrentDomain.BaseDirectory;
        var sources = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            { "codegen/Adapter.exe", Path.Combine(here, "..", "adapter", "Adapter.exe") },
            { "codegen/menu-adapter-rules.json", Path.Combine(here, "..", "adapter", "menu-adapter-rules.json") },
            { "codegen/dwg2-generator.exe", Path.Combine(here, "dwg2-generator.exe") },
            { "toolchain/dwg2-cc.exe", Path.Combine(here, "dwg2-cc.exe") },
        };
        var data = Path.Combine(here, "package");
        foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            sources.Add(file.Substring(data.Length + 1).Replace('\\', '/'), file);
        var contents = sources.ToDictionary(s => s.Key, s => File.ReadAllBytes(s.Value));
        var regions = new List<object>
        {
            new { id = "usa", xexSha256 = "0be3f2e797a31df5d2a231635e4dc5520da36d4b9dbc7b995cf1bd3b0fedb86b", config = "config/dwg2.toml", hostLib = "lib/libdwg2-host.a" },
            new { id = "jp", xexSha256 = "80bc641d1eb4735d0b2bbe286585a9adb3a70ceb24982917622c9cf0d2c47d68", config = "config/dwg2-jp.toml", hostLib = "lib/libdwg2-host.a" },
        };
        foreach (var region in extraRegions)
        {
            var parts = region.Split('=');
            regions.Add(new { id = parts[0], xexSha256 = parts[1], config = parts[0] == "jp" ? "config/dwg2-jp.toml" : "config/dwg2.toml", hostLib = "lib/libdwg2-host.a" });
        }
        var files = contents.Select(c => new { path = c.Key, sha256 = Hash(c.Value) }).ToArray();
        var recipe = new
        {
            format = 1,
            buildId = "stand-in-" + Hash(Encoding.UTF8.GetBytes(string.Join("\n", files.Select(f => f.path + ":" + f.sha256)))).Substring(0, 16),
            compiler = "toolchain/dwg2-cc.exe",
            generator = "codegen/Adapter.exe",
            compile = new[] { "-std=c++20", "-O2", "-I{portable}/include", "-I{generated}" },
            link = new[] { "{portable}/lib/libdwg2-host.a" },
            files,
            runtimeFiles = new[] { new { source = "runtime/dwg2-runtime.txt", target = "dwg2-runtime.txt" } },
            regions,
        };
        contents.Add("build.json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(recipe)));
        var preparation = Path.Combine(root, "preparation");
        Directory.CreateDirectory(preparation);
        var archive = Path.Combine(preparation, "tools.zip");
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var entry in contents)
                using (var stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
        File.WriteAllBytes(Path.Combine(preparation, "build.json"), contents["build.json"]);
        var info = new { format = 1, sha256 = Hash(File.ReadAllBytes(archive)), expandedBytes = contents.Sum(c => (long)c.Value.Length) };
        File.WriteAllText(Path.Combine(preparation, "package.json"), new JavaScriptSerializer().Serialize(info));
    }

    /// <summary>
    /// One directory table: each entry is a node of left and right child offsets (in 4-byte
    /// units), start sector, size, attributes, name length and name, padded to 4 bytes; every node
    /// links to the next as its right child.
    /// </summary>
    static byte[] Table(List<Tuple<string, uint, uint, byte>> entries)
    {
        var table = new MemoryStream();
        var writer = new BinaryWriter(table);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var name = Encoding.ASCII.GetBytes(entry.Item1);
            long next = table.Position + (14 + name.Length + 3) / 4 * 4;
            writer.Write((ushort)0);
            writer.Write((ushort)(i + 1 < entries.Count ? next / 4 : 0));
            writer.Write(entry.Item2);
            writer.Write(entry.Item3);
            writer.Write(entry.Item4);
            writer.Write((byte)name.Length);
            writer.Write(name);
            while (table.Position < next) writer.Write((byte)0xFF);
        }
        return table.ToArray();
    }

    static void MakeDisc(string path, byte[] xex)
    {
        var image = new MemoryStream();
        uint sector = 34;
        Func<byte[], uint> place = data =>
        {
            uint at = sector;
            image.Position = at * 2048L;
            image.Write(data, 0, data.Length);
            sector += (uint)Math.Max(1, (data.Length + 2047) / 2048);
            return at;
        };
        var intro = Encoding.ASCII.GetBytes("Made-up intro movie for the stand-in disc.\n");
        var strings = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 300).Select(i => "string " + i + "\n")));
        var update = Encoding.ASCII.GetBytes("skipped system update\n");
        var media = Table(new List<Tuple<string, uint, uint, byte>>
        {
            Tuple.Create("intro.wmv", place(intro), (uint)intro.Length, (byte)0x80),
            Tuple.Create("strings.bin", place(strings), (uint)strings.Length, (byte)0x80),
        });
        var systemUpdate = Table(new List<Tuple<string, uint, uint, byte>> { Tuple.Create("su.bin", place(update), (uint)update.Length, (byte)0x80) });
        var root = Table(new List<Tuple<string, uint, uint, byte>>
        {
            Tuple.Create("default.xex", place(xex), (uint)xex.Length, (byte)0x80),
            Tuple.Create("media", place(media), (uint)media.Length, (byte)0x10),
            Tuple.Create("$SystemUpdate", place(systemUpdate), (uint)systemUpdate.Length, (byte)0x10),
        });
        uint rootSector = place(root);
        // The volume descriptor is written at sector 32 (0x10000) and holds only the magic, the
        // root table's sector and its size. A real Xbox volume descriptor also stores a timestamp
        // after the size and repeats the magic at the end of the sector. Those bytes stay zero
        // here.
        image.Position = 0x10000;
        var header = new BinaryWriter(image);
        header.Write(Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA"));
        header.Write(rootSector);
        header.Write((uint)root.Length);
        image.SetLength(sector * 2048L);
        File.WriteAllBytes(path, image.ToArray());
    }

    static int Main(string[] args)
    {
        var regions = new List<string>();
        for (int i = 2; args.Length >= 2 && args[0] == "make-package" && i + 1 < args.Length && args[i] == "--region" && args[i + 1].Contains("="); i += 2)
            regions.Add(args[i + 1]);
        if (args.Length >= 2 && args[0] == "make-package" && args.Length == 2 + 2 * regions.Count)
        {
            MakePackage(args[1], regions);
            return 0;
        }
        if ((args.Length == 2 || args.Length == 3) && args[0] == "make-disc")
        {
            var xex = new byte[8192];
            new Random(2).NextBytes(xex);
            Encoding.ASCII.GetBytes("XEX2").CopyTo(xex, 0);
            MakeDisc(args[1], args.Length == 3 ? File.ReadAllBytes(args[2]) : xex);
            return 0;
        }
        Console.Error.WriteLine("usage: stub-tools make-package DIR [--region ID=SHA256]... | make-disc FILE.iso [XEX]");
        return 2;
    }
}
