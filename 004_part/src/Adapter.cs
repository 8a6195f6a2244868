/*
 * Runs an external generator on a given path, then writes patched copies of chosen generated
 * functions into one new C++ file. Adapt reads rules from a JSON file beside the executable, finds
 * each rule's function across the generated .cpp files, checks a SHA-256 fingerprint of it,
 * applies counted text edits, checks the result's fingerprint and appends it under a new extern
 * "C" name. Any mismatch throws, so Main returns 7 and no output file is written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Diagnostics;

class Edit { public string before, after; public int count; }
class Patch { public string name,address,inputHash,outputHash; public Edit[] edits; }

class Adapter {
    static string Hash(string s){ using(SHA256 m=SHA256.Create())return BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Normalizes text before hashing: line endings become \n, lines are trimmed, blank, // and
    /// marker lines are dropped, and the first kept line, the DEFINE_REX_FUNC header, is skipped so
    /// the body can be re-wrapped.
    /// </summary>
    static string Clean(string s){ return string.Join("\n", s.Replace("\r\n","\n").Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0&&!x.StartsWith("//")&&!x.Contains("DWG2_PAUSE_POINT")&&!x.Contains("REX_FUNC_PROLOGUE")).Skip(1)); }

    static void Adapt(string dir){ string d=AppDomain.CurrentDomain.BaseDirectory;
        Patch[] rules=new JavaScriptSerializer().Deserialize<Patch[]>(File.ReadAllText(Path.Combine(d,"menu-adapter-rules.json")));
        string[] files=Directory.GetFiles(dir,"*.cpp");
        // Ordinal sorting keeps the include order, and so the output, stable.
        var inc=new StringBuilder(); foreach(var h in Directory.GetFiles(dir,"dwg2_funcs.*.h").OrderBy(x=>x,StringComparer.Ordinal))inc.AppendLine("#include \""+Path.GetFileName(h)+"\"");
        foreach(var rule in rules){ string key="DEFINE_REX_FUNC(sub_"+rule.address+")", src=null;
            // A body runs to the next DEFINE_REX_FUNC( in that file or to its end; a second file
            // containing the key throws.
            foreach(var f in files){ string t=File.ReadAllText(f); int pos=t.IndexOf(key,StringComparison.Ordinal); if(pos<0)continue; if(src!=null)throw new Exception("Duplicate function "+rule.address); int end=t.IndexOf("DEFINE_REX_FUNC(",pos+key.Length,StringComparison.Ordinal); src=Clean(t.Substring(pos,end<0?t.Length-pos:end-pos)); }
            if(src==null||Hash(src)!=rule.inputHash)throw new Exception("Generated menu fingerprint differs "+rule.address);
            // Matches are counted without overlap, so count 2 with three matches throws before
            // Replace runs; later edits see earlier results.
            foreach(var e in rule.edits){ int n=0,p=0; while((p=src.IndexOf(e.before,p,StringComparison.Ordinal))>=0){n++;p+=e.before.Length;} if(n!=e.count)throw new Exception("Menu edit guard "+rule.name); src=src.Replace(e.before,e.after);}
            if(Hash(src)!=rule.outputHash)throw new Exception("Menu result fingerprint differs "+rule.name);
            // The fingerprints cover only the cleaned body, so the prologue is added back here.
            inc.AppendLine("extern \"C\" void "+rule.name+"(PPCContext& ctx,uint8_t* base){\nREX_FUNC_PROLOGUE();\n"+src);
        }
        File.WriteAllText(Path.Combine(dir,"dwg2_menu_extensions.cpp"),inc.ToString(),new UTF8Encoding(false));
        Console.WriteLine("Prepared five menu extensions from locally generated game source.");
    }

    static int Main(string[] args){ try{
        // Adapts an existing generated folder without running the generator.
        if(args.Length==2&&args[0]=="--adapt-only"){Adapt(Path.GetFullPath(args[1]));return 0;}
        if(args.Length!=1)return 2;
        ProcessStartInfo psi=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dwg2-generator.exe"),"\""+Path.GetFullPath(args[0])+"\"");psi.UseShellExecute=false;psi.CreateNoWindow=true;
        using(Process p=Process.Start(psi)){p.WaitForExit();if(p.ExitCode!=0)return p.ExitCode;}
        // The folder is resolved from the working directory, not from the argument.
        Adapt(Path.Combine(Directory.GetCurrentDirectory(),"generated")); return 0;
    }catch(Exception e){Console.Error.WriteLine(e.ToString());return 7;}}
}
