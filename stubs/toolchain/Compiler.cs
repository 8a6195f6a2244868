/*
 * Stand-in for the game's C++ compiler and linker (dwg2-cc.exe), taking the flags the launcher
 * passes in a response file (@FILE, one quoted argument a line):
 *   -M -MF DEP -MT T -x c++-header H     writes H's make-style dependencies
 *   -x c++-header H -o PCH               precompiles H
 *   -include-pch PCH -MD -MF DEP -MT T -c SRC -o OBJ   compiles SRC and writes its dependencies
 *   OBJ... HOST.a -o EXE                 links
 * Includes are resolved from the including file's folder, then -I folders. An object lists the
 * functions its source defines; linking checks every object and compiles the host library (C#
 * source) with the list of linked functions into a managed EXE. -f, -O, -W, -D and -std flags are
 * accepted and ignored.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp;

static class Compiler
{
    static readonly List<string> includeDirs = new List<string>();

    static List<string> ReadResponse(string path)
    {
        var args = new List<string>();
        foreach (var line in File.ReadAllLines(path))
        {
            if (line.Length < 2 || line[0] != '"' || line[line.Length - 1] != '"') throw new InvalidDataException("Invalid response line: " + line);
            var value = new StringBuilder();
            for (int i = 1; i < line.Length - 1; i++) value.Append(line[i] == '\\' ? line[++i] : line[i]);
            args.Add(value.ToString());
        }
        return args;
    }

    /// <summary>
    /// Adds file and, depth first, every file it includes with #include "..."; a missing include
    /// is an error.
    /// </summary>
    static void Collect(string file, List<string> files)
    {
        file = Path.GetFullPath(file);
        if (files.Contains(file)) return;
        files.Add(file);
        foreach (Match include in Regex.Matches(File.ReadAllText(file), "^\\s*#\\s*include\\s+\"([^\"]+)\"", RegexOptions.Multiline))
        {
            var name = include.Groups[1].Value;
            var found = new[] { Path.GetDirectoryName(file) }.Concat(includeDirs).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
            if (found == null) throw new FileNotFoundException(file + ": include not found: " + name);
            Collect(found, files);
        }
    }

    static void WriteDependencies(string path, string target, IEnumerable<string> files)
    {
        File.WriteAllText(path, target + ":" + string.Concat(files.Select(f => " \\\n  " + f.Replace(" ", "\\ "))) + "\n");
    }

    static string Digest(IEnumerable<string> files)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(files.Select(File.ReadAllText))))).Replace("-", "").ToLowerInvariant();
    }

    static int Main(string[] argv)
    {
        try
        {
            var args = argv.Length == 1 && argv[0].StartsWith("@") ? ReadResponse(argv[0].Substring(1)) : argv.ToList();
            string depFile = null, target = "out", output = null, pch = null, language = null;
            bool depsOnly = false, compile = false;
            var inputs = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                var a = args[i];
                if (a == "-M") depsOnly = true;
                else if (a == "-MD") { }
                else if (a == "-MF") depFile = args[++i];
                else if (a == "-MT") target = args[++i];
                else if (a == "-x") language = args[++i];
                else if (a == "-include-pch") pch = args[++i];
                else if (a == "-c") compile = true;
                else if (a == "-o") output = args[++i];
                else if (a.StartsWith("-I")) includeDirs.Add(a.Length > 2 ? a.Substring(2) : args[++i]);
                else if (a.StartsWith("-f") || a.StartsWith("-O") || a.StartsWith("-W") || a.StartsWith("-D") || a.StartsWith("-std=")) { }
                else if (a.StartsWith("-")) throw new ArgumentException("Unknown option " + a);
                else inputs.Add(a);
            }
            if (depsOnly || compile || language != null)
            {
                if (inputs.Count != 1) throw new ArgumentException("Expected one input file.");
                var files = new List<string>();
                Collect(inputs[0], files);
                if (pch != null && !File.ReadAllText(pch).StartsWith("DWG2PCH\n")) throw new InvalidDataException("Not a precompiled header: " + pch);
                if (depFile != null) WriteDependencies(depFile, target, pch == null ? files : files.Concat(new[] { Path.GetFullPath(pch) }));
                if (depsOnly) return 0;
                if (output == null) throw new ArgumentException("No output file.");
                if (!compile) { File.WriteAllText(output, "DWG2PCH\n" + Digest(files) + "\n"); return 0; }
                var text = File.ReadAllText(inputs[0]);
                if (text.Count(c => c == '{') != text.Count(c => c == '}')) throw new InvalidDataException(inputs[0] + ": unbalanced braces.");
                var functions = Regex.Matches(text, "(?:DEFINE_REX_FUNC\\(|extern \"C\" void )(\\w+)").Cast<Match>().Select(m => m.Groups[1].Value);
                File.WriteAllText(output, "DWG2OBJ\n" + Digest(files) + "\n" + string.Join("\n", functions) + "\n");
                return 0;
            }
            if (output == null || inputs.Count == 0) throw new ArgumentException("Nothing to link.");
            var linked = new List<string>();
            var host = new List<string>();
            int objects = 0;
            foreach (var input in inputs)
            {
                if (input.EndsWith(".a")) { host.Add(File.ReadAllText(input)); continue; }
                var lines = File.ReadAllLines(input);
                if (lines.Length < 2 || lines[0] != "DWG2OBJ") throw new InvalidDataException("Not an object file: " + input);
                foreach (var name in lines.Skip(2).Where(n => n.Length > 0)) { if (linked.Contains(name)) throw new InvalidDataException("Duplicate symbol " + name); linked.Add(name); }
                objects++;
            }
            if (host.Count == 0) throw new InvalidDataException("No host library to link.");
            host.Add("static class Linked { internal const int Objects = " + objects + "; internal static readonly string[] Functions = { " + string.Join(", ", linked.Select(n => "\"" + n + "\"")) + " }; }");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new[] { "System.dll" }, output) { GenerateExecutable = true }, host.ToArray());
            foreach (CompilerError error in result.Errors) Console.Error.WriteLine(error);
            return result.Errors.HasErrors ? 1 : 0;
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is UnauthorizedAccessException)
        {
            Console.Error.WriteLine("dwg2-cc: " + e.Message);
            return 1;
        }
    }
}
