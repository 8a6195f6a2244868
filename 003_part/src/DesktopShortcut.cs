/*
 * Finds or creates a desktop shortcut to the game's launcher through the Shell link COM object
 * rather than a script. TryEnsure calls Ensure and writes the expected kinds of failure to a log
 * under the root. Ensure uses TargetsInstallation to scan existing .lnk files and returns a match.
 * Otherwise it picks a free name and calls WriteLink, which saves a temporary link, moves it into
 * place and notifies the shell. Matches checks a saved link's fields against the exact values
 * WriteLink sets, and each COM object is released in a finally block once used.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

// Uses the Shell COM API instead of PowerShell/VBScript so no script engine runs.
internal static partial class DesktopShortcut
{
    internal const string Title="DWG2R";
    internal const string Description="Play Dynasty Warriors: Gundam 2";
    /// <summary>
    /// Name of the file in the root where Ensure records the launcher path and the new shortcut's
    /// path; it is written only when Ensure creates a shortcut.
    /// </summary>
    const string Marker="desktop-shortcut.txt";

    [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern void SHChangeNotify(uint change,uint flags,string item1,nint item2);

    internal static void TryEnsure(string root)
    {
        try{Ensure(root,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));}
        catch(Exception error)
        {
            // Only file, access, COM (a missing COM library too, as under Mono) and argument
            // failures are logged and ignored; any other exception still propagates.
            if(!(error is IOException||error is UnauthorizedAccessException||error is COMException||error is DllNotFoundException||error is ArgumentException))throw;
            // The log is overwritten on each logged failure, so it holds only the latest
            // exception, and a failure while logging is swallowed.
            try{Directory.CreateDirectory(Path.Combine(root,"logs"));File.WriteAllText(Path.Combine(root,"logs","desktop-shortcut.log"),error.ToString());}
            catch{}
        }
    }

    internal static string Ensure(string root,string desktop)
    {
        root=Path.GetFullPath(root);desktop=Path.GetFullPath(desktop);
        // Prefer DWG2R.lnk; also accept existing shortcuts to the setup or legacy launcher.
        string target=Path.Combine(root,File.Exists(Path.Combine(root,"DWG2R.exe"))?"DWG2R.exe":"SETUP_DWG2.exe");
        string legacy=Path.Combine(root,"START_DWG2.exe");
        if(!File.Exists(target))throw new FileNotFoundException("The game launcher is missing.",target);
        if(!Directory.Exists(desktop))throw new DirectoryNotFoundException("The current user's desktop is unavailable.");
        string marker=Path.Combine(root,Marker);
        string owned=null,proposed=null;
        // Sorting makes the choice repeatable: among several matching links the first by name is
        // kept, unless one is named DWG2R.lnk, which always wins and ends the scan.
        string[] links=Directory.GetFiles(desktop,"*.lnk");Array.Sort(links,StringComparer.OrdinalIgnoreCase);
        foreach(string candidate in links)
        {
            // A link counts as the game's if it points at the chosen target, the setup program or
            // the legacy launcher, so a link made while only setup existed is reused after
            // DWG2R.exe appears.
            if(TargetsInstallation(candidate,target,legacy)||TargetsInstallation(candidate,Path.Combine(root,"SETUP_DWG2.exe"),legacy))
            {
                if(owned==null)owned=candidate;
                if(string.Equals(Path.GetFileName(candidate),Title+".lnk",StringComparison.OrdinalIgnoreCase)){owned=candidate;break;}
            }
        }
        if(owned!=null)return owned;
        for(int attempt=0;attempt<100;attempt++)
        {
            // Attempt 0 gives DWG2R.lnk and attempt n gives DWG2R (n+1).lnk, so names run up to
            // DWG2R (100).lnk; a directory with that name also counts as taken.
            string candidate=Path.Combine(desktop,Title+(attempt==0?"":" ("+(attempt+1)+")")+".lnk");
            if(File.Exists(candidate)||Directory.Exists(candidate))continue;
            proposed=candidate;break;
        }
        if(proposed==null)throw new IOException("No unused game shortcut name is available on the desktop.");
        WriteLink(proposed,target,false);
        // The marker is written only after the link is in place, with the target on its first line
        // and the shortcut path on its second.
        File.WriteAllLines(marker,new[]{target,proposed});
        return proposed;
    }

    static bool TargetsInstallation(string path,string target,string legacy)
    {
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;
        object shellObject=null;
        try
        {
            shellObject=new ShellLink();((IPersistFile)shellObject).Load(path,0);
            var link=(IShellLinkW)shellObject;var value=new StringBuilder(32768);
            // The stored path is read with flag 0x4 and its environment variables are expanded
            // below, so a link stored as %VAR%\DWG2R.exe still compares equal to the full target
            // path.
            link.GetPath(value,value.Capacity,IntPtr.Zero,0x4);
            string resolved=Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.ToString()));
            return string.Equals(resolved,target,StringComparison.OrdinalIgnoreCase)||string.Equals(resolved,legacy,StringComparison.OrdinalIgnoreCase);
        }
        catch(COMException){return false;}
        catch(ArgumentException){return false;}
        finally{if(shellObject!=null)Marshal.FinalReleaseComObject(shellObject);}
    }

    /// <summary>
    /// Tells the shell that the item was created, or updated when it replaced one, so the desktop
    /// icon appears without a manual refresh.
    /// </summary>
    static void NotifyShortcut(string path,bool replace){SHChangeNotify(replace?0x00002000u:0x00000002u,0x0001|0x0004,path,IntPtr.Zero);}

    // Fully save a disposable temporary shortcut, then atomically promote it.
    internal static void WriteLink(string path,string target,bool replace)
    {
        // The temporary link sits in the destination folder so the rename stays on one volume, and
        // the GUID keeps two concurrent writers from colliding.
        string temporary=Path.Combine(Path.GetDirectoryName(path),".dwg2-"+Guid.NewGuid().ToString("N")+".lnk");
        // If Save, Move or Replace fails, the finally block deletes the leftover temporary file;
        // after a successful rename it no longer exists and nothing is deleted.
        object shellObject=null;
        try
        {
            shellObject=new ShellLink();var link=(IShellLinkW)shellObject;
            link.SetPath(target);link.SetWorkingDirectory(Path.GetDirectoryName(target));link.SetArguments("");link.SetDescription(Description);link.SetIconLocation(target,0);link.SetShowCmd(1);
            ((IPersistFile)shellObject).Save(temporary,true);
            // Replace needs an existing destination and Move fails if one exists, so the caller's
            // replace flag must match what is on disk.
            if(replace)File.Replace(temporary,path,null);else File.Move(temporary,path);
            NotifyShortcut(path,replace);
        }
        finally{if(shellObject!=null)Marshal.FinalReleaseComObject(shellObject);if(File.Exists(temporary))File.Delete(temporary);}
    }

    internal static bool Matches(string path,string target)
    {
        return MatchesBranding(path,target,false);
    }
    /// <summary>
    /// Returns true only when every field equals what WriteLink writes: the path equal to target
    /// ignoring case, the description exactly Description, no arguments unless preserveArguments,
    /// icon index 0 in the target, and the target's folder as working directory. Unlike
    /// TargetsInstallation, the path is neither expanded nor made absolute, and only COM failures
    /// become false.
    /// </summary>
    static bool MatchesBranding(string path,string target,bool preserveArguments)
    {
        object shellObject=null;
        try
        {
            shellObject=new ShellLink();((IPersistFile)shellObject).Load(path,0);
            var link=(IShellLinkW)shellObject;var value=new StringBuilder(32768);
            link.GetPath(value,value.Capacity,IntPtr.Zero,0x4);
            if(!string.Equals(value.ToString(),target,StringComparison.OrdinalIgnoreCase))return false;
            link.GetDescription(value.Clear(),value.Capacity);if(value.ToString()!=Description)return false;
            link.GetArguments(value.Clear(),value.Capacity);if(value.Length!=0&&!preserveArguments)return false;
            int icon;link.GetIconLocation(value.Clear(),value.Capacity,out icon);
            if(icon!=0||!string.Equals(value.ToString(),target,StringComparison.OrdinalIgnoreCase))return false;
            link.GetWorkingDirectory(value.Clear(),value.Capacity);
            return string.Equals(value.ToString(),Path.GetDirectoryName(target),StringComparison.OrdinalIgnoreCase);
        }
        catch(COMException){return false;}
        finally{if(shellObject!=null)Marshal.FinalReleaseComObject(shellObject);}
    }

    /// <summary>
    /// COM calls through this interface go by vtable slot, so the members must keep this declared
    /// order, including the ones never called.
    /// </summary>
    [ComImport,InterfaceType(ComInterfaceType.InterfaceIsIUnknown),Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,int count,IntPtr findData,uint flags);
        void GetIDList(out IntPtr list);void SetIDList(IntPtr list);
        void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,int count);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,int count);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,int count);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value);
        void GetHotkey(out short key);void SetHotkey(short key);
        void GetShowCmd(out int command);void SetShowCmd(int command);
        void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder value,int count,out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string value,int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string value,uint reserved);
        void Resolve(IntPtr window,uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
