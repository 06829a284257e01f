/*
 * Tests the lookup logic of SetupCore on in-memory inputs. It covers finding Excel from registry
 * values and a file-exists check, and reading bitness from a PE header. It also covers spotting a
 * desktop runtime of a wanted major version and choosing a free OPEN value name. FindExcel
 * receives the registry, the file test and the two readers of the executable as parameters, so
 * each test decides exactly what exists and what the executable reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriveZo.Tests
{
    public class SetupCoreTests
    {
        /// <summary>A registry of plain dictionaries, keyed "HIVE\path".</summary>
        sealed class FakeRegistry : IRegistry
        {
            /// <summary>
            /// Key and value names compare ignoring case, as registry names do. Values returns a
            /// copy, so a caller that changes it leaves the stored key alone.
            /// </summary>
            public readonly Dictionary<string, Dictionary<string, object>> Keys = new(StringComparer.OrdinalIgnoreCase);
            public object Get(string key, string name) => Keys.TryGetValue(key, out var values) && values.TryGetValue(name, out var v) ? v : null;
            public IDictionary<string, object> Values(string key) => Keys.TryGetValue(key, out var values) ? new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>();
            public void Set(string key, string name, object value) { if (!Keys.ContainsKey(key)) Keys[key] = new(StringComparer.OrdinalIgnoreCase); Keys[key][name] = value; }
            public void Delete(string key, string name) { if (Keys.TryGetValue(key, out var values)) values.Remove(name); }
            public void DeleteKey(string key) => Keys.Remove(key);
        }

        const string AppPaths = @"\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
        static string InstallRoot(string version) => @"\SOFTWARE\Microsoft\Office\" + version + @"\Excel\InstallRoot";

        /// <summary>
        /// files.Contains is the file-exists test, so only listed paths exist. By default the
        /// executable reports no bitness and no version, leaving FindExcel to rely on the registry
        /// and the path.
        /// </summary>
        static ExcelInfo Find(FakeRegistry reg, string[] files, Func<string, Bitness?> bitness = null, Func<string, int?> major = null) =>
            SetupCore.FindExcel(reg, files.Contains, bitness ?? (_ => null), major ?? (_ => null));

        [Fact]
        public void ExcelIsLookedForIn64BitAppPathsThenInstallRootsNewestFirstThen32Bit()
        {
            // The 64-bit App Paths entry points to a file that is never listed, so the search
            // passes on to the 64-bit install roots, where 16.0 beats 15.0. The quoted 32-bit App
            // Paths value comes last.
            var reg = new FakeRegistry();
            reg.Set("HKLM32" + AppPaths, "", "\"C:\\x86\\Office16\\EXCEL.EXE\"");
            reg.Set("HKLM64" + InstallRoot("15.0"), "Path", @"C:\x64\Office15");
            reg.Set("HKLM64" + InstallRoot("16.0"), "Path", @"C:\x64\Office16");
            reg.Set("HKLM64" + AppPaths, "", @"C:\gone\EXCEL.EXE");
            var all = new[] { @"C:\x86\Office16\EXCEL.EXE", Path.Combine(@"C:\x64\Office15", "EXCEL.EXE"), Path.Combine(@"C:\x64\Office16", "EXCEL.EXE") };

            var found = Find(reg, all);
            Assert.Equal((Path.Combine(@"C:\x64\Office16", "EXCEL.EXE"), Bitness.X64, 16, false), (found.ExePath, found.Bitness, found.MajorVersion, found.ClickToRun));
            // With only the Office15 file present, the 16.0 root is skipped, and both the major
            // version and OfficeKey come from the 15.0 key the path was found under.
            Assert.Equal((15, "15.0"), (Find(reg, all.Skip(1).Take(1).ToArray()).MajorVersion, Find(reg, all.Skip(1).Take(1).ToArray()).OfficeKey));

            // With only the 32-bit file present, the HKLM32 App Paths value is used with its
            // quotes stripped, and the hive it sits in gives X86.
            var x86 = Find(reg, all.Take(1).ToArray());
            Assert.Equal((@"C:\x86\Office16\EXCEL.EXE", Bitness.X86), (x86.ExePath, x86.Bitness));
            // When no candidate file exists, FindExcel returns null rather than throwing.
            Assert.Null(Find(reg, new string[0]));
        }

        [Fact]
        public void TheExecutableItselfOutranksTheRegistryAndThePath()
        {
            var reg = new FakeRegistry();
            reg.Set("HKLM64" + AppPaths, "", @"C:\Excel\EXCEL.EXE");
            reg.Set(@"HKLM32\SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "Platform", "x86");
            var files = new[] { @"C:\Excel\EXCEL.EXE" };

            // Without readers, the version falls back to 16 and the bitness to the hive of the App
            // Paths entry, X64, even though the ClickToRun configuration says x86. The presence of
            // that configuration key sets ClickToRun.
            var guessed = Find(reg, files);
            Assert.Equal((16, Bitness.X64, true), (guessed.MajorVersion, guessed.Bitness, guessed.ClickToRun));
            // Once the executable itself reports a bitness and a version, those win over the hive
            // and the registry.
            var read = Find(reg, files, _ => Bitness.X86, _ => 15);
            Assert.Equal((15, Bitness.X86), (read.MajorVersion, read.Bitness));
        }

        /// <summary>
        /// Builds a 512-byte image with the MZ mark and, at offset 60, the offset of the PE header
        /// as the PE format lays it out. The PE signature and the machine field four bytes after it
        /// are written only if they fit, so offsets 600 and -4 leave a header that points nowhere.
        /// </summary>
        static byte[] Header(ushort machine, int peOffset = 128)
        {
            var head = new byte[512];
            head[0] = (byte)'M'; head[1] = (byte)'Z';
            BitConverter.GetBytes(peOffset).CopyTo(head, 60);
            if (peOffset >= 0 && peOffset + 6 <= head.Length)
            {
                head[peOffset] = (byte)'P'; head[peOffset + 1] = (byte)'E';
                BitConverter.GetBytes(machine).CopyTo(head, peOffset + 4);
            }
            return head;
        }

        [Fact]
        public void TheMachineFieldOfAPeHeaderGivesTheBitness()
        {
            // 0x8664 maps to X64 and 0x014C to X86; the third machine value maps to no bitness and
            // gives null.
            Assert.Equal(Bitness.X64, SetupCore.MachineOf(Header(0x8664)));
            Assert.Equal(Bitness.X86, SetupCore.MachineOf(Header(0x014C)));
            Assert.Null(SetupCore.MachineOf(Header(0x01C4)));
            // An offset past the buffer, a negative offset, a buffer too short to hold the offset
            // field at 60, and a broken MZ mark all give null instead of an exception.
            Assert.Null(SetupCore.MachineOf(Header(0x8664, peOffset: 600)));
            Assert.Null(SetupCore.MachineOf(Header(0x8664, peOffset: -4)));
            Assert.Null(SetupCore.MachineOf(new byte[40]));
            var elf = Header(0x8664);
            elf[0] = 0x7F;
            Assert.Null(SetupCore.MachineOf(elf));
        }

        [Fact]
        public void OnlyARuntimeOfTheWantedMajorVersionCounts()
        {
            // The version folder's first number must equal the wanted major, 8 by default: 6.0.2
            // does not count but 8.0.11 does. A trailing separator is tolerated, and a preview
            // suffix still matches 9.
            Assert.True(SetupCore.HasDesktopRuntime(new[] { @"C:\dotnet\shared\Microsoft.WindowsDesktop.App\6.0.2", @"C:\dotnet\shared\Microsoft.WindowsDesktop.App\8.0.11\" }));
            Assert.True(SetupCore.HasDesktopRuntime(new[] { "/usr/share/dotnet/shared/Microsoft.WindowsDesktop.App/9.0.0-preview.1" }, 9));
            // Paths that do not lie under a Microsoft.WindowsDesktop.App folder are expected not
            // to count.
            Assert.False(SetupCore.HasDesktopRuntime(new[] { @"C:\x\8", @"C:\x\10.0.1" }));
        }

        [Fact]
        public void ANewOpenEntryTakesTheFirstFreeName()
        {
            // Names compare without case, so "open" occupies OPEN, and the first free numbered
            // name is OPEN1 even though OPEN2 is taken. An empty key gets plain OPEN.
            Assert.Equal("OPEN", SetupCore.NextOpenName(new Dictionary<string, object>()));
            Assert.Equal("OPEN1", SetupCore.NextOpenName(new Dictionary<string, object> { ["open"] = "a", ["OPEN2"] = "b" }));
        }
    }
}
