/*
 * Carries out setup's machine-side work around a per-user install folder under local application
 * data. FindExcel hands SetupCore a WindowsRegistry plus three probes, File.Exists, ExeBitness and
 * ExeMajorVersion, and the two private probes report any failure as null. Installing writes the
 * embedded XLL with WriteXll, which creates the folder, and CopySelf, which assumes the folder
 * already exists, so WriteXll must run first. RemoveFiles undoes both and hands off deletion of
 * the running executable to a delayed shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PriveZo
{
    /// <summary>Everything that touches the machine: files, processes and the runtime folders.</summary>
    internal static class WindowsSystem
    {
        public static string InstallDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaRen", "AddIn");
            }
        }

        public static string SetupVersion
        {
            get
            {
                // The informational version may carry a "+metadata" suffix, so only the part
                // before '+' is kept. For example, "2.3.1+abc" gives "2.3.1". A missing attribute
                // gives "1.0.0".
                AssemblyInformationalVersionAttribute attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                string version = attribute == null ? null : attribute.InformationalVersion;
                return version == null ? "1.0.0" : version.Split('+')[0];
            }
        }

        public static ExcelInfo FindExcel()
        {
            return SetupCore.FindExcel(new WindowsRegistry(), File.Exists, ExeBitness, ExeMajorVersion);
        }

        private static Bitness? ExeBitness(string path)
        {
            try
            {
                // Only the first 4096 bytes are read. A shorter file leaves the rest of the buffer
                // zero. Any I/O error makes the result null.
                byte[] header = new byte[4096];
                using (FileStream stream = File.OpenRead(path))
                {
                    stream.Read(header, 0, header.Length);
                }
                return SetupCore.MachineOf(header);
            }
            catch
            {
                return null;
            }
        }

        private static int? ExeMajorVersion(string path)
        {
            try
            {
                int major = FileVersionInfo.GetVersionInfo(path).FileMajorPart;
                // FileMajorPart is 0 when the file has no version resource, so 0 means unknown
                // rather than a real version.
                if (major <= 0)
                {
                    return null;
                }
                return major;
            }
            catch
            {
                return null;
            }
        }

        public static bool HasDesktopRuntime(Bitness bitness)
        {
            string programFiles;
            // ProgramW6432 names the 64-bit Program Files even in a 32-bit process, where
            // SpecialFolder.ProgramFiles would point to the x86 folder. The environment variables
            // are tried first for that reason.
            if (bitness != Bitness.X64)
            {
                programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            else
            {
                programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            List<string> roots = new List<string>();
            if (!string.IsNullOrEmpty(programFiles))
            {
                roots.Add(Path.Combine(programFiles, "dotnet"));
            }
            // The DOTNET_ROOT variable matching the bitness adds a second search root, and both
            // roots are searched.
            string dotnetRoot = Environment.GetEnvironmentVariable(bitness == Bitness.X64 ? "DOTNET_ROOT" : "DOTNET_ROOT(x86)");
            if (!string.IsNullOrEmpty(dotnetRoot))
            {
                roots.Add(dotnetRoot);
            }

            // Roots without a shared desktop runtime folder are dropped before GetDirectories,
            // which would throw on them. What remains is one subfolder per installed version.
            IEnumerable<string> versionFolders = roots
                .Select(root => Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App"))
                .Where(Directory.Exists)
                .SelectMany(folder => Directory.GetDirectories(folder));
            // Each version folder of the desktop runtime is checked against the runtime's major version.
            return SetupCore.HasDesktopRuntime(versionFolders, SetupCore.RuntimeMajor);
        }

        public static bool ExcelIsRunning()
        {
            try
            {
                // Failure to list processes is reported as not running.
                return Process.GetProcessesByName("EXCEL").Length != 0;
            }
            catch
            {
                return false;
            }
        }

        public static string WriteXll(Bitness bitness)
        {
            Directory.CreateDirectory(InstallDir);
            string target = Path.Combine(InstallDir, SetupCore.XllFileName(bitness));
            // The resource is written to a ".new" file first, so a failed copy leaves any existing
            // target intact.
            string temporary = target + ".new";
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(SetupCore.XllResource(bitness)))
            {
                if (resource == null)
                {
                    throw new InvalidOperationException("This installer is incomplete (the add-in file is missing). Please download it again from evlaren.example.");
                }
                using (FileStream output = File.Create(temporary))
                {
                    resource.CopyTo(output);
                }
            }
            // The two-argument File.Move throws if the destination exists, so the old file is
            // deleted first.
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(temporary, target);
            return target;
        }

        public static string CopySelf()
        {
            string source = Assembly.GetExecutingAssembly().Location;
            string target = Path.Combine(InstallDir, "PriveZo.exe");
            // When setup already runs from InstallDir, copying the file onto itself is skipped.
            // The paths are compared as full paths, ignoring case.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, target, true);
            }
            return target;
        }

        public static long FolderSizeKb()
        {
            if (!Directory.Exists(InstallDir))
            {
                return 0L;
            }
            // Only top-level files are counted. Integer division truncates, so 1500 bytes gives 1.
            return Directory.GetFiles(InstallDir).Sum(file => new FileInfo(file).Length) / 1024L;
        }

        public static void RemoveFiles()
        {
            if (!Directory.Exists(InstallDir))
            {
                return;
            }
            // Every file in the folder except the running executable is deleted.
            string self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            foreach (string file in Directory.GetFiles(InstallDir))
            {
                if (!string.Equals(Path.GetFullPath(file), self, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                }
            }
            if (self.StartsWith(Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase))
            {
                // The running setup cannot delete itself, so a hidden shell removes it and the folder a moment after it exits.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 > nul & del /q \"" + self + "\" & rmdir \"" + InstallDir + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // The folder is left for the shell's rmdir, which runs after the executable has
                // been deleted.
                return;
            }
            try
            {
                // The non-recursive delete only removes an empty folder. An IOException, such as
                // when files remain, leaves the folder in place.
                Directory.Delete(InstallDir);
            }
            catch (IOException)
            {
            }
        }

        public static void Open(string url)
        {
            try
            {
                // UseShellExecute hands the URL to its default handler. Any failure to launch is
                // ignored.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
