using System.Runtime.InteropServices;

internal static partial class DesktopShortcut
{
    /// <summary>
    /// The shell's link object (CLSID_ShellLink), used through IShellLinkW and IPersistFile.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }
}
