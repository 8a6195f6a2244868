/*
 * Checks that LocalBuildCache.Dependencies reads a make-style dependency file into paths relative
 * to the generated (G/) and portable (P/) roots with their hashes. The test leaves out the
 * precompiled header it is given and undoes escaped spaces. It also confirms that a path outside
 * both roots and an empty list are refused, and that Key keeps its two parts apart.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;

public class CacheTests
{
    [Test]
    public void DependencyFilesNameOnlyTrackedFiles()
    {
        var folder = Fixture.Temporary();
        string generated = Path.Combine(folder, "gen"), portable = Path.Combine(folder, "pkg");
        Directory.CreateDirectory(Path.Combine(generated, "a b"));
        Directory.CreateDirectory(portable);
        File.WriteAllText(Path.Combine(generated, "a b", "x.h"), "x");
        File.WriteAllText(Path.Combine(portable, "y.h"), "y");
        File.WriteAllText(Path.Combine(folder, "game.pch"), "p");
        var dep = Path.Combine(folder, "unit.d");
        // The generated path is written with "a\ b" to test space escaping, and game.pch is listed
        // so that passing it to Dependencies shows it is dropped.
        File.WriteAllText(dep, "unit: " + Path.Combine(portable, "y.h") + " \\\n " + Path.Combine(generated, "a\\ b", "x.h") + " " + Path.Combine(folder, "game.pch") + "\n");
        using (var cache = new LocalBuildCache(Path.Combine(folder, "cache"), generated, portable, delegate { }))
        {
            var deps = cache.Dependencies(dep, Path.Combine(folder, "game.pch"));
            // The G entry is expected before the P entry, although the file names the portable
            // header first.
            Assert.AreEqual(new[] { "G/a b/x.h", "P/y.h" }, deps.Select(d => d.path).ToArray());
            Assert.AreEqual(Launcher.Hash(Path.Combine(portable, "y.h")), deps[1].hash);
            // A file outside both roots, even a sibling sharing the root's prefix, is refused.
            File.WriteAllText(dep, "unit: " + Path.Combine(folder, "gen2", "z.h"));
            Assert.Throws<InvalidDataException>(() => cache.Dependencies(dep, null));
            File.WriteAllText(dep, "unit:\n");
            Assert.Throws<InvalidDataException>(() => cache.Dependencies(dep, null));
        }
        // Concatenation alone would make these two keys equal, so the test requires Key to
        // separate its arguments.
        Assert.AreNotEqual(LocalBuildCache.Key("ab", "c"), LocalBuildCache.Key("a", "bc"));
    }
}
