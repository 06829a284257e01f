/*
 * Runs the built setup program under Mono as a separate process and checks what it leaves in
 * Mono's file-based registry and on disk. Each test instance gets a fresh temp root, created in
 * the constructor and deleted with everything under it in Dispose. Helpers map a registry key to
 * its values.xml file, read and overwrite those files, and place a 32-bit Excel for the program to
 * find. Run starts the program with the test's folders as its environment and returns its exit
 * code, which the tests check together with the registry values and files left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PriveZo.Tests
{
    /// <summary>
    /// The setup program run as a user runs it, under Mono, each test with its own HOME and
    /// MONO_REGISTRY_PATH. Mono keeps its registry as folders of values.xml files (HKCU under
    /// $HOME/.mono/registry, HKLM under MONO_REGISTRY_PATH), which is where a try sets up Excel.
    /// </summary>
    public sealed class SetupJobTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "prive-zo-" + Guid.NewGuid().ToString("N"));
        string Home => Path.Combine(_root, "home");
        string Machine => Path.Combine(_root, "machine");
        /// <summary>
        /// These paths match the default XDG data and config folders under HOME, which the program
        /// uses once Run clears the XDG variables.
        /// </summary>
        string InstallDir => Path.Combine(Home, ".local", "share", "EvlaRen", "AddIn");
        string AppData => Path.Combine(Home, ".config", "EvlaRen");
        const string Options = @"HKCU\Software\Microsoft\Office\16.0\Excel\Options";
        const string AddInManager = @"HKCU\Software\Microsoft\Office\16.0\Excel\Add-in Manager";

        public SetupJobTests() => Directory.CreateDirectory(Home);
        public void Dispose() => Directory.Delete(_root, true);

        string KeyFolder(string key)
        {
            // The hive is the part before the first backslash. The rest is lower-cased and split
            // into one folder per segment, and any hive other than HKCU goes under the machine
            // folder.
            var (hive, path) = (key.Substring(0, key.IndexOf('\\')), key.Substring(key.IndexOf('\\') + 1).ToLowerInvariant());
            var root = hive == "HKCU" ? Path.Combine(Home, ".mono", "registry", "CurrentUser") : Path.Combine(Machine, "LocalMachine");
            return Path.Combine(new[] { root }.Concat(path.Split('\\')).ToArray());
        }

        Dictionary<string, string> Values(string key)
        {
            var file = Path.Combine(KeyFolder(key), "values.xml");
            // A key with no values.xml reads as empty, which lets tests assert that a key was
            // never written or has been removed.
            return !File.Exists(file) ? new Dictionary<string, string>()
                : XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        /// <summary>
        /// Seed rewrites the whole values.xml, so it replaces every value the key held; the
        /// uninstall test relies on this to reorder the Options key.
        /// </summary>
        void Seed(string key, params (string Name, string Value)[] values)
        {
            Directory.CreateDirectory(KeyFolder(key));
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Name), new XAttribute("type", "string"), v.Value)))
                .Save(Path.Combine(KeyFolder(key), "values.xml"));
        }

        /// <summary>An Excel for the setup program to find: a 32-bit EXCEL.EXE in an Office16 folder.</summary>
        void SeedExcel()
        {
            var folder = Path.Combine(_root, "Office16");
            Directory.CreateDirectory(folder);
            var head = new byte[256];
            // The same layout as the PE headers in SetupCoreTests: the PE header sits at 128, and
            // the machine bytes 0x4C, 0x01 at 132 read little-endian as 0x014C, the value that
            // maps to X86.
            head[0] = (byte)'M'; head[1] = (byte)'Z'; head[60] = 128; head[128] = (byte)'P'; head[129] = (byte)'E'; head[132] = 0x4C; head[133] = 0x01;
            File.WriteAllBytes(Path.Combine(folder, "EXCEL.EXE"), head);
            // The folder is registered as the 16.0 InstallRoot in the machine registry, and that
            // is where the program finds Excel.
            Seed(@"HKLM\SOFTWARE\Microsoft\Office\16.0\Excel\InstallRoot", ("Path", folder));
        }

        int Run(params string[] args)
        {
            // mono runs the PriveZo.exe placed next to the test assembly, with only the
            // executable's path quoted.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriveZo.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Machine;
            // The child inherits this process's environment, so removing the XDG variables makes
            // it place its config and data folders under HOME, where AppData and InstallDir look.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (var setup = Process.Start(start))
            {
                // A run longer than a minute fails the test instead of hanging it, and the exit
                // code is read only after the process has exited.
                Assert.True(setup.WaitForExit(60000), "the setup program did not finish");
                return setup.ExitCode;
            }
        }

        [Fact]
        public void QuietInstallRegistersTheAddInForExcelsBitnessOnce()
        {
            // OPEN is already taken by another add-in, so ours must land on OPEN1. A 64-bit add-in
            // file also sits in the install folder.
            SeedExcel();
            Seed(Options, ("OPEN", "/R \"other.xll\""));
            Directory.CreateDirectory(InstallDir);
            File.WriteAllText(Path.Combine(InstallDir, "EvlaRen-AddIn64.xll"), "left from a 64-bit Excel");

            Assert.Equal(0, Run("/quiet"));
            var xll = Path.Combine(InstallDir, "EvlaRen-AddIn.xll");
            // For the 32-bit Excel the add-in is installed as EvlaRen-AddIn.xll, and the new OPEN
            // value is /R followed by its full quoted path.
            Assert.Equal(new Dictionary<string, string> { ["OPEN"] = "/R \"other.xll\"", ["OPEN1"] = "/R \"" + xll + "\"" }, Values(Options));
            // The installed file must begin with PK, the zip signature.
            Assert.Equal("PK", new string(File.ReadAllText(xll).Take(2).ToArray()));
            Assert.False(File.Exists(Path.Combine(InstallDir, "EvlaRen-AddIn64.xll")));
            var setupExe = Path.Combine(InstallDir, "PriveZo.exe");
            Assert.True(File.Exists(setupExe));
            // UninstallString runs the copy of the setup program in the install folder with
            // /uninstall.
            var entry = Values(SetupCore.UninstallKey);
            Assert.Equal(("EvlaRen Excel add-in", "1.0.0", "\"" + setupExe + "\" /uninstall"), (entry["DisplayName"], entry["DisplayVersion"], entry["UninstallString"]));

            // A second quiet install must not add a second entry, so Options still holds exactly
            // two values.
            Assert.Equal(0, Run("/quiet"));
            Assert.Equal(2, Values(Options).Count);
        }

        [Fact]
        public void QuietUninstallRemovesEntriesFilesAndTheSavedSession()
        {
            SeedExcel();
            Assert.Equal(0, Run("/quiet"));
            // After install our entry is plain OPEN. Reseeding moves it to OPEN1 between two
            // others, so uninstall must find it by its content and close the gap, moving b.xll
            // from OPEN2 to OPEN1.
            var ours = Values(Options)["OPEN"];
            Seed(Options, ("OPEN", "/R \"a.xll\""), ("OPEN1", ours), ("OPEN2", "/R \"b.xll\""));
            // The Add-in Manager key lists add-ins by path as value names, and only ours may be
            // removed.
            Seed(AddInManager, (Path.Combine(InstallDir, "EvlaRen-AddIn.xll"), ""), ("other.xll", ""));
            // On uninstall the cache folder and session.dat must go, while settings.json stays.
            Directory.CreateDirectory(Path.Combine(AppData, "cache", "x"));
            File.WriteAllText(Path.Combine(AppData, "session.dat"), "token");
            File.WriteAllText(Path.Combine(AppData, "settings.json"), "{}");

            Assert.Equal(0, Run("/uninstall", "/quiet"));
            Assert.Equal(new Dictionary<string, string> { ["OPEN"] = "/R \"a.xll\"", ["OPEN1"] = "/R \"b.xll\"" }, Values(Options));
            Assert.Equal(new[] { "other.xll" }, Values(AddInManager).Keys);
            Assert.Empty(Values(SetupCore.UninstallKey));
            Assert.False(File.Exists(Path.Combine(AppData, "session.dat")));
            Assert.False(Directory.Exists(Path.Combine(AppData, "cache")));
            Assert.True(File.Exists(Path.Combine(AppData, "settings.json")));
            Assert.False(Directory.Exists(InstallDir));
        }

        [Fact]
        public void QuietInstallWithoutExcelAnswersTwo()
        {
            // Exit code 2 means no Excel was found, and in that case nothing is written to
            // Options.
            Assert.Equal(2, Run("/quiet"));
            Assert.Empty(Values(Options));
        }
    }
}
