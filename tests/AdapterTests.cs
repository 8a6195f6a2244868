/*
 * These tests run the built Adapter.exe from Fixture.Out in two ways. They call its non-public
 * static Clean and Hash methods through reflection, so that rule hashes match what the adapter
 * computes. They also run it as a process in a temporary folder and compare the first item of
 * Fixture.Run's result against the expected exit code: 0 for a clean adapt, 7 when a menu rule
 * does not hold, 1 and 2 when generation cannot start.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using NUnit.Framework;

public class AdapterTests
{
    const string Function = "DEFINE_REX_FUNC(sub_82001000) {\n    REX_FUNC_PROLOGUE();\n    // note\n    ctx.r3.u64 = 1;\n    dwg2_store(ctx, base);\n}\n";

    /// <summary>
    /// Loads the assembly and invokes the named private static method with the single string
    /// argument.
    /// </summary>
    static string Call(string method, string text)
    {
        var adapter = Assembly.LoadFrom(Path.Combine(Fixture.Out, "adapter", "Adapter.exe")).GetType("Adapter");
        return (string)adapter.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { text });
    }

    /// <summary>
    /// The rule's input and output hashes always come from the unchanged Function, with "= 1;"
    /// edited to "= 2;". A different source therefore fails the input hash. The count argument sets
    /// how many matches of the edit the rule expects. The extra empty sub_82001040 gives a.cpp a
    /// second function.
    /// </summary>
    static int AdaptOnly(string folder, int count, string source)
    {
        var input = Call("Clean", Function);
        var rules = new[] { new { name = "dwg2_menu_main", address = "82001000", inputHash = Call("Hash", input), outputHash = Call("Hash", input.Replace("= 1;", "= 2;")),
            edits = new[] { new { before = "= 1;", after = "= 2;", count } } } };
        File.WriteAllText(Path.Combine(folder, "menu-adapter-rules.json"), new JavaScriptSerializer().Serialize(rules));
        File.WriteAllText(Path.Combine(folder, "generated", "a.cpp"), "#include \"dwg2_pch.h\"\n" + source + "DEFINE_REX_FUNC(sub_82001040) {\n}\n");
        return Fixture.Run(Path.Combine(folder, "Adapter.exe"), "--adapt-only generated", folder).Item1;
    }

    [Test]
    public void AdaptOnlyPatchesTheGeneratedMenuByItsRules()
    {
        var folder = Fixture.Temporary();
        File.Copy(Path.Combine(Fixture.Out, "adapter", "Adapter.exe"), Path.Combine(folder, "Adapter.exe"));
        var generated = Path.Combine(folder, "generated");
        Directory.CreateDirectory(generated);
        File.WriteAllText(Path.Combine(generated, "dwg2_funcs.1.h"), "");
        File.WriteAllText(Path.Combine(generated, "dwg2_funcs.0.h"), "");
        Assert.AreEqual(0, AdaptOnly(folder, 1, Function));
        // The expected extension file drops the comment line and leading indentation from the
        // body. It includes dwg2_funcs.0.h before dwg2_funcs.1.h, although 1 was written first.
        Assert.AreEqual("#include \"dwg2_funcs.0.h\"\n#include \"dwg2_funcs.1.h\"\nextern \"C\" void dwg2_menu_main(PPCContext& ctx,uint8_t* base){\nREX_FUNC_PROLOGUE();\nctx.r3.u64 = 2;\ndwg2_store(ctx, base);\n}\n",
            File.ReadAllText(Path.Combine(generated, "dwg2_menu_extensions.cpp")).Replace("\r\n", "\n"));
        // A guard count that does not match, and a changed function body, both stop the build.
        Assert.AreEqual(7, AdaptOnly(folder, 2, Function));
        Assert.AreEqual(7, AdaptOnly(folder, 1, Function.Replace("dwg2_store", "dwg2_load")));
        // The same function in a second file.
        File.WriteAllText(Path.Combine(generated, "b.cpp"), Function);
        // Function now appears in both a.cpp and b.cpp, and that duplicate also ends with exit
        // code 7.
        Assert.AreEqual(7, AdaptOnly(folder, 1, Function));
    }

    [Test]
    public void AdapterStopsWhenTheGeneratorFails()
    {
        var folder = Fixture.Temporary();
        foreach (var file in new[] { Path.Combine("adapter", "Adapter.exe"), Path.Combine("stubs", "dwg2-generator.exe") })
            File.Copy(Path.Combine(Fixture.Out, file), Path.Combine(folder, Path.GetFileName(file)));
        // A config that does not exist gives 1 and creates no generated folder. An empty argument
        // string gives 2.
        Assert.AreEqual(1, Fixture.Run(Path.Combine(folder, "Adapter.exe"), "missing.toml", folder).Item1);
        Assert.IsFalse(Directory.Exists(Path.Combine(folder, "generated")));
        Assert.AreEqual(2, Fixture.Run(Path.Combine(folder, "Adapter.exe"), "", folder).Item1);
    }
}
