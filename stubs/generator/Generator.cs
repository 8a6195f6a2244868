/*
 * Stand-in for the game's source generator (dwg2-generator.exe), which the real toolchain runs to
 * translate default.xex into C++. Usage: dwg2-generator CONFIG.toml. The config names the input
 * executable, the output folder and how many functions go in one file, relative to its own
 * folder. Every 64 bytes of the executable become one function whose body loads those bytes, so
 * the sources follow from the input; the output is dwg2_pch.h, dwg2_funcs.0.h and at least two
 * dwg2_recomp.N.cpp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

static class Generator
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: dwg2-generator CONFIG.toml"); return 2; }
        try
        {
            var config = Path.GetFullPath(args[0]);
            var settings = new Dictionary<string, string>();
            foreach (var raw in File.ReadAllLines(config))
            {
                var line = raw.Trim();
                int assign = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || line[0] == '[') continue;
                if (assign <= 0) throw new InvalidDataException("Invalid config line: " + raw);
                settings[line.Substring(0, assign).Trim()] = line.Substring(assign + 1).Trim().Trim('"');
            }
            var folder = Path.GetDirectoryName(config);
            var xex = File.ReadAllBytes(Path.Combine(folder, settings["input"]));
            var output = Path.Combine(folder, settings["output"]);
            int perFile = int.Parse(settings["functions_per_file"]);
            uint baseAddress = Convert.ToUInt32(settings["base_address"], 16);
            int functions = (xex.Length + 63) / 64;
            if (functions < 2 || perFile < 1) throw new InvalidDataException("The executable is too small to translate.");
            int files = Math.Max(2, (functions + perFile - 1) / perFile);
            Directory.CreateDirectory(output);
            var declarations = new StringBuilder("#pragma once\n#include \"dwg2_runtime.h\"\n");
            var sources = new StringBuilder[files];
            for (int f = 0; f < files; f++) sources[f] = new StringBuilder("#include \"dwg2_pch.h\"\n");
            for (int i = 0; i < functions; i++)
            {
                var name = "sub_" + (baseAddress + (uint)i * 64).ToString("X8");
                declarations.Append("DECLARE_REX_FUNC(" + name + ");\n");
                var body = sources[i * files / functions];
                body.Append("\nDEFINE_REX_FUNC(" + name + ") {\n    REX_FUNC_PROLOGUE();\n");
                for (int at = i * 64; at < Math.Min(xex.Length, i * 64 + 64); at += 8)
                {
                    ulong word = 0;
                    for (int b = at; b < Math.Min(xex.Length, at + 8); b++) word = word << 8 | xex[b];
                    body.Append("    ctx.r3.u64 = 0x" + word.ToString("X16") + "ull;\n    dwg2_store(ctx, base);\n");
                }
                body.Append("}\n");
            }
            File.WriteAllText(Path.Combine(output, "dwg2_funcs.0.h"), declarations.ToString());
            File.WriteAllText(Path.Combine(output, "dwg2_pch.h"), "#pragma once\n#include \"dwg2_funcs.0.h\"\n");
            for (int f = 0; f < files; f++) File.WriteAllText(Path.Combine(output, "dwg2_recomp." + f + ".cpp"), sources[f].ToString());
            Console.WriteLine("Generated " + functions + " functions in " + files + " files.");
            return 0;
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is KeyNotFoundException || e is FormatException || e is UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
