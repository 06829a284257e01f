/*
 * Installs and removes an Excel add-in for the current Windows account, without administrator
 * rights. SetupCore keeps the registry paths and the pure logic, working only through an IRegistry
 * and injected file probes, with WindowsRegistry as the real registry behind it. Installer chains
 * these steps. Refresh locates Excel and the desktop runtime and reads the installed version from
 * the uninstall entry. Install writes the .xll, registers an OPEN value under Excel's Options key
 * and records the uninstall entry, while Uninstall reverses this for the 14.0, 15.0 and 16.0 keys.
 * Program either runs quietly and returns exit codes, or opens SetupForm, which shows the checks
 * and calls Installer from its buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace PriveZo
{
    // -- Pure logic (no Windows, no UI) ---------------------------------------
    public sealed class ExcelInfo
    {
        /// <summary>
        /// Defaults to an empty string, so the path is never null even when no setter runs.
        /// </summary>
        public string ExePath { get; set; } = "";
        public Bitness Bitness { get; set; }
        public int MajorVersion { get; set; }
        public bool ClickToRun { get; set; }
        /// <summary>
        /// Builds the version segment used in Office registry paths: major 16 gives "16.0", which
        /// OptionsKey and AddInManagerKey splice in.
        /// </summary>
        public string OfficeKey { get { return MajorVersion + ".0"; } }   // 14.0=2010, 15.0=2013, 16.0=2016/365/2019/2021/2024
        public string Description
        {
            get
            {
                // Every major of 16 or above shares one label. Anything that isn't X64 reads as
                // 32-bit, so 15 with X86 gives "Microsoft Excel 2013, 32-bit".
                string v = MajorVersion >= 16 ? "Microsoft Excel (2016 or later / Microsoft 365)"
                         : MajorVersion == 15 ? "Microsoft Excel 2013"
                         : MajorVersion == 14 ? "Microsoft Excel 2010"
                         : "Microsoft Excel " + MajorVersion;
                return v + (Bitness == Bitness.X64 ? ", 64-bit" : ", 32-bit");
            }
        }
    }

    public static class SetupCore
    {
        public const string ProductName = "EvlaRen Excel add-in";
        public const string Publisher = "EvlaRen";
        /// <summary>
        /// The key sits under HKCU, so the entry is per account. The "HKCU" prefix is resolved by
        /// WindowsRegistry.Split.
        /// </summary>
        public const string UninstallKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvlaRenAddIn";
        /// <summary>
        /// Both the quiet path in Program and SetupForm refuse to install below this major.
        /// </summary>
        public const int MinimumExcelMajor = 14;   // 2010
        public const int RuntimeMajor = 8;
        public const string HomePage = "https://evlaren.example/";
        public const string RuntimePage = "https://dotnet.microsoft.com/download/dotnet/8.0";
        /// <summary>
        /// Picks the runtime installer whose architecture matches the Excel bitness passed in,
        /// which the UI text also calls for.
        /// </summary>
        public static string RuntimeDownload(Bitness b) { return "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-" + (b == Bitness.X64 ? "x64" : "x86") + ".exe"; }
        /// <summary>
        /// The on-disk file name differs by bitness. Install deletes the other bitness's name from
        /// the install folder.
        /// </summary>
        public static string XllFileName(Bitness b) { return b == Bitness.X64 ? "EvlaRen-AddIn64.xll" : "EvlaRen-AddIn.xll"; }
        public static string XllResource(Bitness b) { return b == Bitness.X64 ? "EvlaRen-AddIn64-packed.xll" : "EvlaRen-AddIn-packed.xll"; }
        /// <summary>
        /// For example, "16.0" gives HKCU\Software\Microsoft\Office\16.0\Excel\Options, which holds
        /// the OPEN* values that Register and Unregister edit.
        /// </summary>
        public static string OptionsKey(string officeKey) { return @"HKCU\Software\Microsoft\Office\" + officeKey + @"\Excel\Options"; }
        public static string AddInManagerKey(string officeKey) { return @"HKCU\Software\Microsoft\Office\" + officeKey + @"\Excel\Add-in Manager"; }

        // Excel's own registry pointers: App Paths first, then each version's InstallRoot.
        // The filesystem and exe bitness are injected so the logic is testable.
        public static ExcelInfo FindExcel(IRegistry reg, Func<string, bool> fileExists,
                                          Func<string, Bitness?> exeBitness, Func<string, int?> exeMajorVersion)
        {
            // Candidates are kept in preference order, and the first one that exists wins: the
            // 64-bit view's App Paths, then its 16.0, 15.0 and 14.0 InstallRoots, then the same
            // sequence in the 32-bit view.
            var candidates = new List<(string path, Bitness view)>();
            foreach (var hive in new[] { (name: "HKLM64", view: Bitness.X64), (name: "HKLM32", view: Bitness.X86) })
            {
                // Reads the default (unnamed) value of App Paths. It may be quoted, so the quotes
                // are trimmed before the path is used.
                string ap = reg.Get(hive.name + @"\" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe", "") as string;
                if (ap != null) candidates.Add((ap.Trim('"'), hive.view));
                foreach (string ver in new[] { "16.0", "15.0", "14.0" })       // newest first
                {
                    string root = reg.Get(hive.name + @"\" + @"SOFTWARE\Microsoft\Office\" + ver + @"\Excel\InstallRoot", "Path") as string;
                    // InstallRoot's Path value is a folder, so the exe name is appended to it.
                    if (root != null) candidates.Add((Path.Combine(root, "EXCEL.EXE"), hive.view));
                }
            }
            // Click-to-Run is a machine-wide flag. It is set if either registry view has a
            // Platform value, whichever candidate is chosen later.
            bool c2r = reg.Get(@"HKLM64\SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "Platform") != null
                    || reg.Get(@"HKLM32\SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "Platform") != null;
            foreach (var cand in candidates)
            {
                // Blank paths and files that don't exist are skipped, so a stale registry pointer
                // falls through to the next candidate.
                if (string.IsNullOrWhiteSpace(cand.path) || !fileExists(cand.path)) continue;
                int? file = exeMajorVersion(cand.path);
                // The fallback order is exe file version, then the "OfficeNN" folder name, then
                // 16. For example, a "...\root\Office16\EXCEL.EXE" with no readable version gives
                // 16, and so does "C:\Apps\EXCEL.EXE".
                int major = file ?? MajorFromPath(cand.path) ?? 16;   // real exe version wins
                // The bitness read from the exe beats the registry view the path was found in. The
                // view is used only when exeBitness returns null.
                return new ExcelInfo {
                    ExePath = cand.path,
                    Bitness = exeBitness(cand.path) ?? cand.view,   // real exe bitness wins, too
                    MajorVersion = major,
                    ClickToRun = c2r,
                };
            }
            // Null means no candidate exists on disk. Installer and the form treat this as Excel
            // not found.
            return null;
        }
        // ".../Microsoft Office/root/Office16/EXCEL.EXE" -> 16 (2016/365/2019/2021/2024), Office15 = 2013
        static int? MajorFromPath(string path)
        {
            // Takes the first case-insensitive "Office" followed by two digits. "Office15" gives
            // 15, and a path with no such digits gives null.
            Match m = Regex.Match(path, @"Office(\d{2})", RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value) : (int?)null;
        }

        // -- Reading the machine type straight out of a PE header -----------
        // head = the first bytes of an .exe; null if it isn't a PE image at all.
        public static Bitness? MachineOf(byte[] head)
        {
            // head must not be null. 64 bytes are needed to cover the DOS header, whose e_lfanew
            // field at offset 60 points to the PE signature.
            if (head.Length < 64 || head[0] != 'M' || head[1] != 'Z') return null;
            int lfanew = BitConverter.ToInt32(head, 60);
            // The 4-byte signature plus the 2-byte machine field must fit in the buffer. For
            // example, lfanew 128 needs at least 134 bytes, and a negative offset is rejected.
            if (lfanew < 0 || lfanew + 6 > head.Length) return null;
            // Requires the "PE\0\0" signature at lfanew.
            if (head[lfanew] != 'P' || head[lfanew + 1] != 'E' || head[lfanew + 2] != 0 || head[lfanew + 3] != 0) return null;
            // The machine field is the two bytes right after the signature.
            switch (BitConverter.ToUInt16(head, lfanew + 4))
            {
                case 0x8664:   // AMD64
                case 0xAA64:   // ARM64 (runs the x64 desktop runtime, under emulation)
                    return Bitness.X64;
                case 0x014C:   // i386
                    return Bitness.X86;
                default:
                    return null;   // no opinion: trust the registry hint
            }
        }

        // -- Desktop runtime detection -------------------------------------
        // Given the version folders under Microsoft.WindowsDesktop.App, is a desktop runtime there?
        public static bool HasDesktopRuntime(IEnumerable<string> installedVersionFolders, int major = RuntimeMajor)
        {
            // Takes each folder's last path segment and drops any suffix after '-' before parsing.
            // "…\8.0.11\" gives 8.0.11 with major 8, which is true. "9.0.0-preview.1" gives major
            // 9, and names like "temp" or a bare "8" fail TryParse and are ignored. An empty list
            // gives false.
            return installedVersionFolders
                .Select(f => f.TrimEnd('\\', '/').Split('\\', '/').Last())
                .Any(v => v != null && Version.TryParse(v.Split('-')[0], out Version ver) && ver.Major == major);
        }

        // -- Registering / unregistering the add-in --------------------------
        public static string OpenValue(string xllPath) { return "/R \"" + xllPath + "\""; }

        // Our entry, wherever it currently lives (nothing if we can't find it).
        public static string FindOurOpenValue(IDictionary<string, object> options)
        {
            // Returns the name of the first OPEN* value, in dictionary order, whose string value
            // looks like the add-in. Non-string values are skipped.
            foreach (var kv in options)
                if (IsOpenName(kv.Key) && kv.Value is string s && IsOurs(s)) return kv.Key;
            return null;
        }

        // Where a new entry goes: OPEN, then OPEN1, OPEN2, ...
        public static string NextOpenName(IDictionary<string, object> options)
        {
            // Name matching is case-insensitive, so "open1" counts as taken. With OPEN and OPEN1
            // taken the result is OPEN2. With OPEN and OPEN2 taken the gap OPEN1 is reused. The
            // loop ends because the set is finite.
            var names = new HashSet<string>(options.Keys, StringComparer.OrdinalIgnoreCase);
            if (!names.Contains("OPEN")) return "OPEN";
            for (int i = 1; ; i++) if (!names.Contains("OPEN" + i)) return "OPEN" + i;
        }
        /// <summary>
        /// Matches OPEN, OPEN1 and OPEN12, but not names like OPENX or XOPEN.
        /// </summary>
        static bool IsOpenName(string name) { return Regex.IsMatch(name, @"^OPEN\d*$", RegexOptions.IgnoreCase); }
        /// <summary>
        /// Both substrings may appear anywhere, case-insensitively, so either bitness's file name
        /// matches, whether it is a bare path or wrapped in the "/R \"…\"" form.
        /// </summary>
        static bool IsOurs(string value) { return value.IndexOf("EvlaRen-AddIn", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf(".xll", StringComparison.OrdinalIgnoreCase) >= 0; }

        public static string Register(IRegistry reg, string officeKey, string xllPath)
        {
            string key = OptionsKey(officeKey);
            var existing = reg.Values(key);
            // A re-run overwrites the existing entry, for example with a new path after a bitness
            // change, instead of adding a second one that would load the add-in twice.
            string name = FindOurOpenValue(existing) ?? NextOpenName(existing);   // re-run => exactly one entry
            reg.Set(key, name, OpenValue(xllPath));
            return name;
        }

        // Remove OUR entries, re-pack the remaining OPEN* entries contiguously, and clear
        // the manager's memory of us. Returns whether anything was removed.
        public static bool Unregister(IRegistry reg, string officeKey)
        {
            string key = OptionsKey(officeKey);
            var all = reg.Values(key);
            var keep = new List<string>();
            bool removed = false;
            // OPEN values are walked in load order, so the surviving values keep their relative
            // order when renumbered.
            foreach (string name in OpenNamesInOrder(all))
            {
                string value = all[name] as string ?? "";
                if (IsOurs(value)) { removed = true; continue; }
                keep.Add(value);
            }
            // When nothing of ours is found, the key is left untouched and no writes happen.
            if (!removed) return false;
            // All OPEN* values are deleted before the survivors are rewritten contiguously, so no
            // stale high number is left behind. For example, OPEN=A, OPEN1=ours, OPEN2=B becomes
            // OPEN=A, OPEN1=B.
            foreach (string name in OpenNamesInOrder(all)) reg.Delete(key, name);
            for (int i = 0; i < keep.Count; i++) reg.Set(key, i == 0 ? "OPEN" : "OPEN" + i, keep[i]);

            string addInKey = AddInManagerKey(officeKey);
            // In the Add-in Manager key the value names themselves are paths, so the names, not
            // the values, are matched against the add-in's file name.
            foreach (string name in reg.Values(addInKey).Keys.Where(IsOursPath).ToList()) reg.Delete(addInKey, name);
            return true;
        }
        static bool IsOursPath(string name) { return IsOurs(name); }
        static IEnumerable<string> OpenNamesInOrder(IDictionary<string, object> options)
        {
            // Sorts numerically, not lexically: "OPEN" ranks 0 and "OPENn" ranks n+1, so OPEN10
            // comes after OPEN2. The result is a snapshot list.
            return options.Keys.Where(IsOpenName).OrderBy(n => n.Length == 4 ? 0 : int.Parse(n.Substring(4)) + 1).ToList();
        }

        // -- The "Installed apps" entry for this Windows account -----------
        public static void WriteUninstallEntry(IRegistry reg, string installDir, string setupExe, string version, long sizeKb)
        {
            // Each install overwrites every value, so the version, size and date track the latest
            // run.
            reg.Set(UninstallKey, "DisplayName", ProductName);
            reg.Set(UninstallKey, "DisplayVersion", version);
            reg.Set(UninstallKey, "Publisher", Publisher);
            reg.Set(UninstallKey, "URLInfoAbout", HomePage);
            reg.Set(UninstallKey, "InstallLocation", installDir);
            reg.Set(UninstallKey, "DisplayIcon", setupExe);
            reg.Set(UninstallKey, "UninstallString", "\"" + setupExe + "\" /uninstall");
            reg.Set(UninstallKey, "QuietUninstallString", "\"" + setupExe + "\" /uninstall /quiet");
            // Ints become DWORDs in WindowsRegistry.Set, and everything else is written as a
            // string.
            reg.Set(UninstallKey, "NoModify", 1);
            reg.Set(UninstallKey, "NoRepair", 1);
            // The size is clamped so it stays an int and is therefore stored as a DWORD rather
            // than as a string.
            reg.Set(UninstallKey, "EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb));
            // Local date as eight digits, year then month then day.
            reg.Set(UninstallKey, "InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
    }

    // -- Windows glue --------------------------------------------------------
    internal sealed class WindowsRegistry : IRegistry
    {
        /// <summary>
        /// The text before the first backslash names the hive. A key with no backslash makes
        /// Substring throw.
        /// </summary>
        static (RegistryKey baseKey, string sub) Split(string key)
        {
            int cut = key.IndexOf('\\');
            string hive = key.Substring(0, cut), sub = key.Substring(cut + 1);
            switch (hive)
            {
                // On a 32-bit OS only the 32-bit view exists, so HKLM64 and HKLM32 read the same
                // place there.
                case "HKLM64": return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32), sub);
                case "HKLM32": return (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), sub);
                case "HKCU":   return (RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), sub);
                default: throw new ArgumentException("Unknown hive in " + key);
            }
        }
        public object Get(string key, string name)
        {
            var (hive, sub) = Split(key);
            // A missing key yields null. The base key is opened and disposed on every call.
            using (hive) using (var k = hive.OpenSubKey(sub)) return k?.GetValue(name);
        }
        public IDictionary<string, object> Values(string key)
        {
            var (hive, sub) = Split(key);
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (hive) using (var k = hive.OpenSubKey(sub))
                if (k != null) foreach (var n in k.GetValueNames()) d[n] = k.GetValue(n);
            return d;
        }
        public void Set(string key, string name, object value)
        {
            var (hive, sub) = Split(key);
            // CreateSubKey creates any missing part of the path, so Set works on a fresh account.
            using (hive) using (var k = hive.CreateSubKey(sub))
                k.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }
        public void Delete(string key, string name)
        {
            var (hive, sub) = Split(key);
            // Opens the key writable. A missing key or value is silently ignored.
            using (hive) using (var k = hive.OpenSubKey(sub, true)) k?.DeleteValue(name, false);
        }
        public void DeleteKey(string key)
        {
            var (hive, sub) = Split(key);
            // Removes the whole subtree, and does nothing if it is absent.
            using (hive) hive.DeleteSubKeyTree(sub, false);
        }
    }

    internal sealed class Installer
    {
        readonly IRegistry _reg = new WindowsRegistry();
        public ExcelInfo Excel { get; private set; }
        public bool RuntimeInstalled { get; private set; }
        /// <summary>
        /// Evaluated on every read, not cached, so retry loops see Excel closing.
        /// </summary>
        public bool ExcelRunning { get { return WindowsSystem.ExcelIsRunning(); } }
        public string InstalledVersion { get; private set; }

        public static Installer Check()
        {
            var s = new Installer();
            s.Refresh();
            return s;
        }

        public void Refresh()
        {
            Excel = WindowsSystem.FindExcel();
            // The runtime is checked only when Excel was found, because the required architecture
            // comes from Excel's bitness.
            RuntimeInstalled = Excel != null && WindowsSystem.HasDesktopRuntime(Excel.Bitness);
            // Null means there is no uninstall entry. The form treats this as not installed.
            InstalledVersion = _reg.Get(SetupCore.UninstallKey, "DisplayVersion") as string;
        }

        public string Install()
        {
            if (Excel == null) throw new InvalidOperationException("Microsoft Excel for Windows wasn't found on this PC.");
            string xll = WindowsSystem.WriteXll(Excel.Bitness);
            // Deletes the other bitness's file, for example after Excel changed from 32 to 64-bit,
            // so only the matching .xll stays in the install folder.
            var wrongOne = Excel.Bitness == Bitness.X64 ? Bitness.X86 : Bitness.X64;
            string stale = Path.Combine(WindowsSystem.InstallDir, SetupCore.XllFileName(wrongOne));
            if (File.Exists(stale)) File.Delete(stale);
            string setupExe = WindowsSystem.CopySelf();
            // Registration happens after the files are written, so the OPEN value points at an
            // .xll that already exists.
            SetupCore.Register(_reg, Excel.OfficeKey, xll);
            SetupCore.WriteUninstallEntry(_reg, WindowsSystem.InstallDir, setupExe, WindowsSystem.SetupVersion, WindowsSystem.FolderSizeKb());
            // Re-reads the state so InstalledVersion reflects the entry just written.
            Refresh();
            return xll;
        }

        public void Uninstall()
        {
            // Covers all three version keys whatever Excel was detected. Unregister makes no
            // writes where nothing of ours exists.
            foreach (string officeKey in new[] { "16.0", "15.0", "14.0" })
                SetupCore.Unregister(_reg, officeKey);
            _reg.DeleteKey(SetupCore.UninstallKey);
            // Per-user data lives in the roaming application-data folder.
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen");
            try
            {
                string session = Path.Combine(appData, "session.dat");
                if (File.Exists(session)) File.Delete(session);            // sign-in
                string cache = Path.Combine(appData, "cache");
                if (Directory.Exists(cache)) Directory.Delete(cache, true); // offline copies of streams
            }
            catch (IOException) { }   // Excel may still hold a file open
            // Files are removed after the registry entries are gone.
            WindowsSystem.RemoveFiles();
            Refresh();
        }
    }

    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Both flags may appear anywhere in the arguments, case-insensitively, with /q and /u
            // as short forms.
            bool quiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) || a.Equals("/q", StringComparison.OrdinalIgnoreCase));
            bool uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("/u", StringComparison.OrdinalIgnoreCase));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The checks run before either path, so quiet and interactive runs share the same
            // detection.
            var setup = Installer.Check();
            if (quiet)
            {
                try
                {
                    // Quiet exit codes: 3 if Excel is running, 2 if there is no suitable Excel, 1
                    // for any exception, 0 for success. Uninstall doesn't need Excel to be found.
                    if (setup.ExcelRunning) return 3;
                    if (uninstall) { setup.Uninstall(); return 0; }
                    if (setup.Excel == null || setup.Excel.MajorVersion < SetupCore.MinimumExcelMajor) return 2;
                    setup.Install();
                    return 0;
                }
                catch (Exception) { return 1; }
            }
            // The interactive run returns 0 whatever happened in the form.
            using (var form = new SetupForm(setup, uninstall)) Application.Run(form);
            return 0;
        }
    }

    internal sealed class SetupForm : Form
    {
        readonly Installer _setup;
        /// <summary>
        /// Two columns hold each check: a status mark, then its text.
        /// </summary>
        readonly TableLayoutPanel _checks = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 6) };
        /// <summary>
        /// A height of 0 in MaximumSize lets the label grow downward while wrapping at 470 pixels.
        /// </summary>
        readonly Label _status = new Label { AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(0, 8, 0, 0) };
        readonly Button _install = new Button { Text = "Install", AutoSize = true, MinimumSize = new Size(100, 30) };
        readonly Button _uninstall = new Button { Text = "Uninstall", AutoSize = true, MinimumSize = new Size(100, 30) };
        /// <summary>
        /// The Cancel result closes the form when the button is clicked.
        /// </summary>
        readonly Button _close = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(100, 30), DialogResult = DialogResult.Cancel };

        public SetupForm(Installer setup, bool startUninstall = false)
        {
            _setup = setup;
            Text = "EvlaRen add-in setup";
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(520, 400);
            // If extracting the icon fails, the form simply keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var inner = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, AutoScroll = true };
            inner.Controls.Add(new Label { Text = "EvlaRen for Excel", AutoSize = true, Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(79, 70, 229) });
            inner.Controls.Add(new Label { Text = "Version " + WindowsSystem.SetupVersion + ". Stream live Excel ranges to the people you choose, and listen to theirs. Installs for your Windows account only - no administrator rights needed.", AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(0, 4, 0, 8) });
            var link = new LinkLabel { Text = "evlaren.example", AutoSize = true };
            link.LinkClicked += (s, e) => WindowsSystem.Open(SetupCore.HomePage);
            inner.Controls.Add(link);
            inner.Controls.Add(new Label { Text = "Checking this PC", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 14, 0, 0) });
            inner.Controls.Add(_checks);
            inner.Controls.Add(_status);
            Controls.Add(inner);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
            // With right-to-left flow the first control added sits rightmost, so the buttons read
            // Uninstall, Install, Close from left to right.
            buttons.Controls.Add(_close);
            buttons.Controls.Add(_install);
            buttons.Controls.Add(_uninstall);
            Controls.Add(buttons);
            CancelButton = _close;
            _install.Click += (s, e) => DoInstall();
            _uninstall.Click += (s, e) => DoUninstall();
            ShowChecks();
            // Deferred until the form is shown, so the confirmation dialog appears over a visible
            // window.
            if (startUninstall) Shown += (s, e) => BeginInvoke(new Action(DoUninstall));
        }

        void ShowChecks()
        {
            // Clears the old rows first, because this runs again after every install and
            // uninstall.
            _checks.Controls.Clear();
            var excel = _setup.Excel;
            if (excel == null)
                Add(false, "Microsoft Excel wasn't found", "EvlaRen needs the desktop version of Excel for Windows (Excel 2016 or later, or Microsoft 365). Excel on the web and Excel for Mac can't run add-ins like this one.");
            else if (excel.MajorVersion < SetupCore.MinimumExcelMajor)
                Add(false, excel.Description, "This version of Excel is too old for the add-in. Excel 2016 or later is recommended.");
            else
            {
                Add(true, excel.Description + " found", excel.ExePath);
                if (_setup.RuntimeInstalled)
                    Add(true, ".NET 8 Desktop Runtime installed", null);
                else
                {
                    // A null status draws an orange "!" row, and the returned text label becomes
                    // the download link.
                    var l = Add(null, ".NET 8 Desktop Runtime needed", "The add-in runs on Microsoft's free .NET 8 Desktop Runtime (" + (excel.Bitness == Bitness.X64 ? "x64" : "x86") + ", to match your Excel). Click here to download it, install it, then install EvlaRen. (You can install EvlaRen first - it starts working once the runtime is there.)");
                    l.Cursor = Cursors.Hand;
                    l.ForeColor = Color.FromArgb(79, 70, 229);
                    l.Click += (s, e) => WindowsSystem.Open(SetupCore.RuntimeDownload(excel.Bitness));
                }
            }
            if (_setup.InstalledVersion != null)
                Add(true, "EvlaRen " + _setup.InstalledVersion + " is installed", "Install again to update or repair it.");
            // The same version rule as the quiet path.
            bool canInstall = excel != null && excel.MajorVersion >= SetupCore.MinimumExcelMajor;
            _install.Enabled = canInstall;
            _install.Text = _setup.InstalledVersion != null ? "Update" : "Install";
            _uninstall.Visible = _setup.InstalledVersion != null;
            // Enter triggers Install when installing is possible, otherwise it closes the form.
            AcceptButton = canInstall ? _install : _close;
        }

        Label Add(bool? good, string title, string detail)
        {
            // true gives a green ✔, false a red ✖, and null an orange !.
            var mark = new Label { Text = good == true ? "✔" : (good == false ? "✖" : "!"), ForeColor = good == true ? Color.SeaGreen : (good == false ? Color.Firebrick : Color.DarkOrange) };
            mark.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            mark.AutoSize = true; mark.Margin = new Padding(0, 4, 6, 4);
            var text = new Label { Text = title + (detail != null ? "\n" + detail : ""), AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 6, 0, 4) };
            _checks.Controls.Add(mark);
            _checks.Controls.Add(text);
            // The text label is returned so callers can make it clickable.
            return text;
        }

        bool ExcelClosed(string action)
        {
            // Keeps asking until Excel is closed. Any answer other than Retry aborts the action.
            while (_setup.ExcelRunning)
                if (MessageBox.Show(this, "Please close Excel (save your work first), then click Retry to " + action + ".", "Excel is open", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) != DialogResult.Retry) return false;
            return true;
        }

        void DoInstall()
        {
            if (!ExcelClosed("continue")) return;
            UseWaitCursor = true;
            try
            {
                _setup.Install();
                ShowChecks();
                _status.ForeColor = Color.SeaGreen;
                // Adds a runtime reminder when RuntimeInstalled is false after the refresh inside
                // Install.
                _status.Text = "Installed. Start Excel - you'll find the EvlaRen tab on the ribbon, and you'll be asked to sign in." + (_setup.RuntimeInstalled ? "" : "\nRemember to install the .NET 8 Desktop Runtime first (see above).");
                // Excel is started only when the user agrees and a path is known.
                if (MessageBox.Show(this, "EvlaRen is installed.\n\nStart Excel now?", "EvlaRen", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes && _setup.Excel != null)
                {
                    // The shell starts Excel, and the setup window then closes.
                    Process.Start(new ProcessStartInfo(_setup.Excel.ExePath) { UseShellExecute = true });
                    Close();
                }
            }
            catch (Exception ex) { _status.ForeColor = Color.Firebrick; _status.Text = "The add-in couldn't be installed: " + ex.Message; }
            finally { UseWaitCursor = false; }
        }

        void DoUninstall()
        {
            // The user confirms first, and only then is Excel checked, so nothing is asked to
            // close for a cancelled removal.
            if (MessageBox.Show(this, "Remove the EvlaRen add-in from Excel?\n\nYour saved sign-in and offline copies of streams on this PC are removed too.", "EvlaRen", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            if (!ExcelClosed("remove it")) return;
            try
            {
                _setup.Uninstall();
                ShowChecks();
                _status.ForeColor = Color.SeaGreen;
                _status.Text = "EvlaRen has been removed from Excel.";
            }
            catch (Exception ex) { _status.ForeColor = Color.Firebrick; _status.Text = "The add-in couldn't be removed: " + ex.Message; }
        }
    }
}
