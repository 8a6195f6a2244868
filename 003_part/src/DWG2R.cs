/*
 * Reads a game disc image, fingerprints its main executable, extracts its files, and provides
 * region selection and controller menu input. Disc opens the image, finds the volume header at one
 * of several candidate offsets and stores the root directory's sector and length. ExecutableHash
 * and Extract both walk directory tables as binary trees whose nodes link to left and right
 * children. Extract makes a validating dry pass to total the file sizes, then a second pass that
 * writes the files. RegionSelectDialog returns the chosen disc path, and XInputPoller turns
 * combined controller state into at most one edge-triggered action per poll.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
 
/// <summary>
/// Keeps the image stream open until Dispose. The reader wraps the same stream, so every read moves
/// one shared position and calls must not overlap.
/// </summary>
internal sealed class Disc : IDisposable {
    private readonly FileStream file;
    private readonly BinaryReader reader;
    private long partition;
    private uint rootSector;
    private uint rootLength;
    private int files;
    private long total;
    private long copied;
    /// <summary>
    /// Holds the absolute offsets of directory tables already walked, so a directory reached twice
    /// (a loop or a shared table) is rejected. Extract clears it between passes.
    /// </summary>
    private readonly HashSet<long> directories = new HashSet<long>();
    internal Disc(string path) {
        file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 22,
                              FileOptions.SequentialScan);
        reader = new BinaryReader(file);
        try {
            bool found = false;
            // Tries each candidate partition start in order. The header lies 0x10000 bytes in: a
            // 20-byte magic string, then the root sector and root length as 32-bit values. The
            // length check skips candidates where the header would run past the end of the file.
            foreach (long candidate in new long[] { 0, 265879552, 34078720, 405798912 }) {
                if (candidate + 65536 + 36 > file.Length) { continue; }
                file.Position = candidate + 0x10000;
                if (Encoding.ASCII.GetString(reader.ReadBytes(20)) != "MICROSOFT*XBOX*MEDIA") { continue; }
                partition = candidate;
                rootSector = reader.ReadUInt32();
                rootLength = reader.ReadUInt32();
                found = true;
                break;
            }
            if (!found) { throw new InvalidDataException("No supported Xbox game filesystem was found in this ISO."); }
        } catch {
            Dispose();
            throw;
        }
    }
    private byte[] Read(long offset, int count) {
        // Written as offset > Length - count instead of offset + count > Length, so a huge offset
        // cannot overflow. ReadBytes returns fewer bytes at end of stream, which the later length
        // check turns into an exception.
        if (offset < 0 || count < 0 || offset > file.Length - count) {
            throw new InvalidDataException("The ISO contains an out-of-range entry.");
        }
        file.Position = offset;
        byte[] data = reader.ReadBytes(count);
        if (data.Length != count) { throw new EndOfStreamException(); }
        return data;
    }
 
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the single file named default.xex in the root table. It
    /// returns null if the root length is out of range, the file is absent, it appears twice, or
    /// its size is zero or over 64 MiB. Malformed nodes throw.
    /// </summary>
    internal string ExecutableHash() {
        if (rootLength == 0 || rootLength > 0x1000000) { return null; }
        // Sectors are 2048 bytes from the partition start, so root sector 20 gives partition +
        // 40960. The 16 MiB cap keeps the int cast in range.
        byte[] table = Read(partition + rootSector * 2048L, (int)rootLength);
        Stack<int> pending = new Stack<int>();
        HashSet<int> visited = new HashSet<int>();
        pending.Push(0);
        string hash = null;
        while (pending.Count > 0) {
            int offset = pending.Pop();
            // The visited set stops node cycles, and the bounds check guarantees that the 14-byte
            // fixed node header fits.
            if (!visited.Add(offset) || offset < 0 || offset + 14 > table.Length) {
                throw new InvalidDataException("Invalid ISO root directory.");
            }
            // Node layout: left and right child offsets in 4-byte units, start sector, size,
            // attribute byte, name length, then the name itself.
            ushort left = BitConverter.ToUInt16(table, offset);
            ushort right = BitConverter.ToUInt16(table, offset + 2);
            uint sector = BitConverter.ToUInt32(table, offset + 4);
            uint length = BitConverter.ToUInt32(table, offset + 8);
            int attributes = table[offset + 12];
            int nameLength = table[offset + 13];
            if (nameLength == 0 || offset + 14 + nameLength > table.Length) {
                throw new InvalidDataException("Invalid ISO root name.");
            }
            // Child values count 4-byte units, so left = 3 points at byte 12. Zero means no child,
            // because offset 0 is the root and has already been visited.
            if (left != 0) { pending.Push(left * 4); }
            if (right != 0) { pending.Push(right * 4); }
            string name = Encoding.ASCII.GetString(table, offset + 14, nameLength);
            // Attribute bit 0x10 marks a directory. Only plain files match, and this walk never
            // descends into subdirectories.
            if ((attributes & 0x10) == 0 &&
                name.Equals("default.xex", StringComparison.OrdinalIgnoreCase)) {
                if (hash != null || length == 0 || length > 0x4000000) { return null; }
                byte[] executable = Read(partition + sector * 2048L, (int)length);
                using (SHA256 sha = SHA256.Create()) {
                    hash = BitConverter.ToString(sha.ComputeHash(executable)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        // Stays null when no matching file exists in the root table.
        return hash;
    }
    internal bool HasSupportedExecutable() {
        return Launcher.IsSupportedXexHash(ExecutableHash());
    }
 
    internal void Extract(string destination, Action<string> report, CancellationToken token,
                          SetupProgress progress = null) {
        if (progress != null) { progress.Report(0, "Inspecting your game image..."); }
        // The dry pass (extract false) validates every name, size and range and accumulates total
        // without writing anything.
        DirectoryTree(rootSector, rootLength, destination, 0, report, token, false, 0, null, null);
        long expected = total;
        // These must be reset, because the second pass increments them again and would otherwise
        // reject every directory as already visited.
        files = 0;
        total = 0;
        directories.Clear();
        // A single 4 MiB buffer is reused for every file copy in the pass.
        byte[] copyBuffer = new byte[1 << 22];
        DirectoryTree(rootSector, rootLength, destination, 0, report, token, true, expected, progress,
                      copyBuffer);
    }
    private void DirectoryTree(uint sector, uint length, string destination, int depth, Action<string> report,
                               CancellationToken token, bool extract, long expected, SetupProgress progress,
                               byte[] copyBuffer) {
        // An empty directory returns before it is recorded in directories.
        if (length == 0) { return; }
        long directoryOffset = partition + sector * 2048L;
        // The depth limit caps recursion at 33 levels below the root.
        if (depth > 32 || length > 0x1000000 || !directories.Add(directoryOffset)) {
            throw new InvalidDataException("Invalid directory tree in ISO.");
        }
 
        byte[] table = Read(directoryOffset, (int)length);
        Stack<int> pending = new Stack<int>();
        HashSet<int> visited = new HashSet<int>();
        pending.Push(0);
        if (extract) { Directory.CreateDirectory(destination); }
 
        while (pending.Count > 0) {
            // Cancellation is checked once per node, and also passed into each copy.
            token.ThrowIfCancellationRequested();
            int offset = pending.Pop();
            if (!visited.Add(offset) || offset < 0 || offset + 14 > table.Length) {
                throw new InvalidDataException("Invalid directory node.");
            }
            ushort left = BitConverter.ToUInt16(table, offset);
            ushort right = BitConverter.ToUInt16(table, offset + 2);
            uint sectorNumber = BitConverter.ToUInt32(table, offset + 4);
            uint size = BitConverter.ToUInt32(table, offset + 8);
            int attributes = table[offset + 12];
            int nameLength = table[offset + 13];
            if (nameLength == 0 || offset + 14 + nameLength > table.Length) {
                throw new InvalidDataException("Invalid ISO filename.");
            }
 
            string name = Encoding.ASCII.GetString(table, offset + 14, nameLength);
            // Rejects names that could leave the destination or be altered by Windows path
            // handling: dot entries, invalid characters, and trailing dots or spaces.
            if (name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                name.EndsWith(".") || name.EndsWith(" ")) {
                throw new InvalidDataException("Unsafe ISO filename.");
            }
            string target = Path.Combine(destination, name);
            // Children are queued before the skip test below, so siblings of a skipped entry are
            // still visited.
            if (left != 0) { pending.Push(left * 4); }
            if (right != 0) { pending.Push(right * 4); }
 
            // An entry with this name is skipped entirely, and its subtree is neither read,
            // counted nor written.
            if (!name.Equals("$SystemUpdate", StringComparison.OrdinalIgnoreCase)) {
                if ((attributes & 0x10) != 0) {
                    DirectoryTree(sectorNumber, size, target, depth + 1, report, token,
                                  extract, expected, progress, copyBuffer);
                } else {
                    // Both counters accumulate across the whole pass, so the limits are 100000
                    // files and 34 GiB overall. On the dry pass, total becomes expected.
                    if (++files > 100000 || (total += size) > 34L << 30) {
                        throw new InvalidDataException("Unreasonable ISO content size.");
                    }
                    long source = partition + sectorNumber * 2048L;
                    // Ensures the file lies wholly inside the image. The long arithmetic on the
                    // sector cannot overflow.
                    if (source > file.Length - size) { throw new InvalidDataException("Truncated file in ISO."); }
                    if (extract) {
                        report("Importing your game...");
                        file.Position = source;
                        // With CreateNew, an existing target raises an IOException instead of
                        // being overwritten.
                        using (FileStream output = new FileStream(target, FileMode.CreateNew,
                                    FileAccess.Write, FileShare.None, 1 << 22)) {
                            Launcher.Copy(file, output, size, token, delegate(long count) {
                                copied += count;
                                if (progress != null) {
                                    // Progress is scaled to reach 0.95 at most. For example,
                                    // copying 5 GiB of an expected 10 GiB reports 0.475.
                                    progress.Report(expected == 0 ? 0
                                        : 0.95 * copied / expected, "Importing your game...");
                                }
                            }, copyBuffer);
                        }
                    }
                }
            }
        }
    }
    public void Dispose() {
        reader.Dispose();
        file.Dispose();
    }
}
 
/// <summary>
/// A modal region picker. SelectedPath holds the disc path matching the checked radio button.
/// </summary>
internal sealed class RegionSelectDialog : Form {
    internal string SelectedPath { get; private set; }
 
    internal RegionSelectDialog(Launcher.PackageScan scan) {
        Text = "Dynasty Warriors: Gundam 2 — Select Region";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        BackColor = Color.FromArgb(13, 27, 44);
        ForeColor = Color.FromArgb(241, 245, 250);
        Font = new Font("Segoe UI", 10f);
 
        Controls.Add(new Label {
            Text = "DYNASTY WARRIORS: GUNDAM 2",
            Location = new Point(24, 20), Size = new Size(512, 24),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(230, 184, 92)
        });
        Controls.Add(new Label {
            Text = "Multiple game discs were found. Choose which region to install:",
            Location = new Point(24, 52), Size = new Size(512, 24)
        });
 
        int y = 86;
        // The default follows USA, then Europe, then Japan, matching which radio button starts
        // checked.
        SelectedPath = scan.UsaPath ?? scan.EuPath ?? scan.JpPath;
 
        RadioButton usa = null;
        RadioButton eu = null;
        RadioButton jp = null;
 
        if (scan.UsaPath != null) {
            usa = new RadioButton {
                Text = "USA (Dynasty Warriors: Gundam 2)",
                Location = new Point(28, y), Size = new Size(504, 26),
                Checked = true
            };
            // CheckedChanged also fires on unchecking, so each handler updates the path only when
            // its own button becomes checked.
            usa.CheckedChanged += delegate { if (usa.Checked) { SelectedPath = scan.UsaPath; } };
            Controls.Add(usa);
            y += 30;
        }
        if (scan.EuPath != null) {
            // This button starts checked only when no USA button exists, which keeps exactly one
            // button checked.
            eu = new RadioButton {
                Text = "Europe (Dynasty Warriors: Gundam 2)",
                Location = new Point(28, y), Size = new Size(504, 26),
                Checked = usa == null
            };
            eu.CheckedChanged += delegate { if (eu.Checked) { SelectedPath = scan.EuPath; } };
            Controls.Add(eu);
            y += 30;
        }
        if (scan.JpPath != null) {
            jp = new RadioButton {
                Text = "Japan (Gundam Musou 2)",
                Location = new Point(28, y), Size = new Size(504, 26),
                Checked = usa == null && eu == null
            };
            jp.CheckedChanged += delegate { if (jp.Checked) { SelectedPath = scan.JpPath; } };
            Controls.Add(jp);
            y += 30;
        }
 
        // Each option adds 30 pixels to y. With two discs, y = 86 + 60 + 10 = 156, so the buttons
        // sit at 156 and the client height is 210.
        y += 10;
 
        Button install = new Button {
            Text = "Install", DialogResult = DialogResult.OK, Location = new Point(316, y),
            Size = new Size(104, 34),
            BackColor = Color.FromArgb(200, 160, 55),
            ForeColor = Color.Black,
            FlatStyle = FlatStyle.Flat
        };
        Button cancel = new Button {
            Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(432, y),
            Size = new Size(104, 34)
        };
        // Recomputes the path from the buttons' current state. If neither USA nor Europe is
        // checked, it falls back to the Japan path.
        install.Click += delegate {
            SelectedPath = usa != null && usa.Checked ? scan.UsaPath :
                eu != null && eu.Checked ? scan.EuPath : scan.JpPath;
        };
        Controls.Add(install);
        Controls.Add(cancel);
        // Enter triggers Install and Escape triggers Cancel, and each button's DialogResult closes
        // the modal dialog.
        AcceptButton = install;
        CancelButton = cancel;
        ClientSize = new Size(560, y + 54);
 
        // Gamepad input: Switch checks the next region's button in order, Confirm acts as Install
        // and Cancel as Cancel. The dialog has no language choice, so the language actions do
        // nothing.
        List<RadioButton> regions = new List<RadioButton>();
        foreach (RadioButton option in new[] { usa, eu, jp }) { if (option != null) { regions.Add(option); } }
        Gamepad = delegate(EditionInputAction action) {
            if (action == EditionInputAction.Switch) {
                regions[(regions.FindIndex(option => option.Checked) + 1) % regions.Count].Checked = true;
            } else if (action == EditionInputAction.Confirm) {
                install.PerformClick();
            } else if (action == EditionInputAction.Cancel) {
                cancel.PerformClick();
            }
        };
        // The pads are polled while the dialog is open, and only the active dialog takes input.
        XInputPoller poller = new XInputPoller();
        System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 50 };
        poll.Tick += delegate { Gamepad(poller.Poll(Form.ActiveForm == this)); };
        Shown += delegate { poll.Start(); };
        FormClosed += delegate { poll.Dispose(); };
    }
 
    /// <summary>
    /// Applies one gamepad action to the dialog.
    /// </summary>
    internal Action<EditionInputAction> Gamepad { get; private set; }
}
 
internal sealed class XInputPoller {
    /// <summary>
    /// XInput button bits. The low four bits are the d-pad directions.
    /// </summary>
    internal const ushort DpadMask = 0x000F;
    internal const ushort ButtonLB = 0x0100;
    internal const ushort ButtonRB = 0x0200;
    internal const ushort ButtonA = 0x1000;
    internal const ushort ButtonB = 0x2000;
    /// <summary>
    /// Thumbstick axes are signed 16-bit values, so only a deflection past about half range counts
    /// as a direction.
    /// </summary>
    internal const int StickThreshold = 16000;
 
    /// <summary>
    /// A flag is true once its input has been seen released, so an action fires only on a new press
    /// and never repeats while the input is held.
    /// </summary>
    private bool navArmed;
    private bool aArmed;
    private bool bArmed;
    private bool lbArmed;
    private bool rbArmed;
 
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState14(int userIndex, out XInputState state);
 
    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState13(int userIndex, out XInputState state);
 
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState910(int userIndex, out XInputState state);
 
    private delegate int GetStateFn(int userIndex, out XInputState state);
 
    /// <summary>
    /// Resolved once when the type initializes. Null means no XInput library could be loaded.
    /// </summary>
    private static readonly GetStateFn getState = ProbeBackend();
 
    private static GetStateFn ProbeBackend() {
        foreach (GetStateFn candidate in new GetStateFn[] {
            new GetStateFn(XInputGetState14),
            new GetStateFn(XInputGetState13),
            new GetStateFn(XInputGetState910)
        }) {
            // The call's return code is ignored. Only a missing DLL or entry point causes the next
            // candidate to be tried.
            try { XInputState scratch; candidate(0, out scratch); return candidate; }
            catch (DllNotFoundException) { continue; }
            catch (EntryPointNotFoundException) { continue; }
        }
        return null;
    }
 
    /// <summary>
    /// Merges all pads and returns at most one action per call. Losing focus disarms everything, so
    /// an input held while focus returns must be released first.
    /// </summary>
    internal EditionInputAction Step(XInputGamepad[] pads, bool focused) {
        if (!focused) {
            navArmed = false; aArmed = false; bArmed = false;
            lbArmed = false; rbArmed = false;
            return EditionInputAction.None;
        }
 
        bool anyDir = false, aDown = false, bDown = false, lbDown = false, rbDown = false;
        if (pads != null) {
            for (int i = 0; i < pads.Length; i++) {
                XInputGamepad pad = pads[i];
                // The axis is cast to int before Math.Abs, so -32768 does not overflow.
                if ((pad.wButtons & DpadMask) != 0 ||
                    Math.Abs((int)pad.sThumbLX) > StickThreshold ||
                    Math.Abs((int)pad.sThumbLY) > StickThreshold) { anyDir = true; }
                if ((pad.wButtons & ButtonA) != 0) { aDown = true; }
                if ((pad.wButtons & ButtonB) != 0) { bDown = true; }
                if ((pad.wButtons & ButtonLB) != 0) { lbDown = true; }
                if ((pad.wButtons & ButtonRB) != 0) { rbDown = true; }
            }
        }
 
        // Priority runs B, A, LB, RB, then direction. An early return leaves later flags
        // untouched. For example, if A and B are pressed together, this call returns Cancel and A
        // stays armed, so the next poll returns Confirm if A is still held.
        if (!bDown) { bArmed = true; } else if (bArmed) { bArmed = false; return EditionInputAction.Cancel; }
        if (!aDown) { aArmed = true; } else if (aArmed) { aArmed = false; return EditionInputAction.Confirm; }
        if (!lbDown) { lbArmed = true; } else if (lbArmed) { lbArmed = false; return EditionInputAction.PrevLanguage; }
        if (!rbDown) { rbArmed = true; } else if (rbArmed) { rbArmed = false; return EditionInputAction.NextLanguage; }
        if (!anyDir) { navArmed = true; } else if (navArmed) { navArmed = false; return EditionInputAction.Switch; }
 
        return EditionInputAction.None;
    }
 
    internal EditionInputAction Poll(bool focused) {
        // With no backend, this delegates to Step's unfocused path, which disarms everything and
        // returns None.
        if (getState == null || !focused) { return Step(null, false); }
        List<XInputGamepad> pads = new List<XInputGamepad>(4);
        for (int i = 0; i < 4; i++) {
            XInputState state;
            // Zero means success. Controllers that fail the call are left out, so pads may hold
            // fewer than four entries.
            if (getState(i, out state) == 0) { pads.Add(state.Gamepad); }
        }
        return Step(pads.ToArray(), focused);
    }
}
