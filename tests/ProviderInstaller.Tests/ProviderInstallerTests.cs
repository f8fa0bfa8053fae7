/*
 * Runs the built installer as a child mono process in a private temp folder, then checks its exit
 * code, its console text, the machine.config under the SystemRoot it is given, and the GAC_MSIL
 * folders it writes. xUnit makes a new instance for each test, so the constructor builds a fresh
 * folder every time and Dispose deletes it, and tests share no files. Each test first writes its
 * own ProviderInstaller.xml with WriteConfig and then calls Run, and Entries and Entry read the
 * result back. The exit codes checked are 0 for success, 1 for no argument, 2 for bad
 * configuration and 3 for a failed install or uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DataProvider.Installer.Tests
{
    /// <summary>
    /// Each test runs the built ProviderInstaller.exe under Mono, as its users do, in a fresh folder
    /// holding the exe, the test's own ProviderInstaller.xml and the provider files, with
    /// SystemRoot on a fresh copy of the stand-in Windows folder.
    /// </summary>
    public class ProviderInstallerTests : IDisposable
    {
        private const string SqliteType = "Mono.Data.Sqlite.SqliteFactory, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
        // An unsigned provider file: this test assembly, version 1.0.0.0, token None.
        private const string UnsignedFile = "ProviderInstaller.Tests.dll";

        /// <summary>
        /// A new GUID for each instance keeps the parallel or leftover folders of different tests
        /// apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ProviderInstaller." + Guid.NewGuid().ToString("N"));
        private string SystemRoot => Path.Combine(dir, "Windows");
        /// <summary>
        /// The assertions read this file after each run, so the installer has to find
        /// machine.config through the SystemRoot that Run passes to it.
        /// </summary>
        private string MachineConfigPath => Path.Combine(SystemRoot, "Microsoft.NET", "Framework", "v4.0.30319", "CONFIG", "machine.config");
        private string GacMsil => Path.Combine(SystemRoot, "Microsoft.NET", "assembly", "GAC_MSIL");

        public ProviderInstallerTests()
        {
            // BaseDirectory is the test output folder, where the exe, this assembly and the
            // Windows tree have been built.
            string built = AppContext.BaseDirectory;
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(built, "ProviderInstaller.exe"), Path.Combine(dir, "ProviderInstaller.exe"));
            File.Copy(Path.Combine(built, UnsignedFile), Path.Combine(dir, UnsignedFile));
            // The Sqlite provider is copied from a fixed path in the Mono install, so these tests
            // need Mono installed there.
            File.Copy("/usr/lib/mono/4.5/Mono.Data.Sqlite.dll", Path.Combine(dir, "Mono.Data.Sqlite.dll"));
            // Helper.dll is plain text rather than an assembly, and the install test checks that
            // its text arrives unchanged next to the unsigned provider.
            File.WriteAllText(Path.Combine(dir, "Helper.dll"), "dependency");

            string stubs = Path.Combine(built, "Windows");
            foreach (string file in Directory.GetFiles(stubs, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the layout, so stubs/Microsoft.NET/... becomes
                // dir/Windows/Microsoft.NET/... .
                string copy = Path.Combine(SystemRoot, Path.GetRelativePath(stubs, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        }

        /// <summary>
        /// The recursive delete also removes machine.config.bak and any GAC folders the installer
        /// created.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// The assembly name is the file name without its extension, so "Mono.Data.Sqlite.dll"
        /// gives &lt;assembly&gt;Mono.Data.Sqlite&lt;/assembly&gt;. The "more" text is inserted
        /// raw, and no text is escaped, so callers must pass entities such as &amp;amp; themselves.
        /// </summary>
        private static string Provider(string name, string invariant, string type, string file, string more = "", string description = "Test provider") =>
            $"<provider name=\"{name}\"><invariant>{invariant}</invariant><description>{description}</description><type>{type}</type>" +
            $"<assembly>{Path.GetFileNameWithoutExtension(file)}</assembly><culture>neutral</culture><file>{file}</file>{more}</provider>";

        private static readonly string Sqlite = Provider("SQLite Data Provider", "Mono.Data.Sqlite", "Mono.Data.Sqlite.SqliteFactory", "Mono.Data.Sqlite.dll");
        /// <summary>
        /// The dependency element makes the installer copy Helper.dll into the same GAC folder as
        /// the provider.
        /// </summary>
        private static readonly string Unsigned = Provider("Unsigned Provider", "Unsigned.Data", "Unsigned.Data.Factory", UnsignedFile, "<dependency>Helper.dll</dependency>");

        private void WriteConfig(params string[] providers) =>
            File.WriteAllText(Path.Combine(dir, "ProviderInstaller.xml"), "<providerinstaller>" + string.Concat(providers) + "</providerinstaller>");

        private (int Code, string Output) Run(params string[] args)
        {
            // Both output streams are redirected so the test can search the installer's messages.
            var psi = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("ProviderInstaller.exe");
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            // MONO_IOMAP=all lets Mono resolve Windows-style paths regardless of case or slash
            // direction.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["SystemRoot"] = SystemRoot;
            using Process process = Process.Start(psi)!;
            // Stderr is read asynchronously while stdout is read to the end, so a full pipe cannot
            // block the child. The returned text is stdout followed by stderr.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>
        /// The file is loaded again on every call, so the result reflects the most recent run.
        /// </summary>
        private XElement[] Entries() => XDocument.Load(MachineConfigPath).Descendants("DbProviderFactories").Elements("add").ToArray();

        /// <summary>
        /// Single throws on zero or several matches, so this also asserts that a name is not
        /// registered twice.
        /// </summary>
        private XElement Entry(string name) => Entries().Single(e => (string?)e.Attribute("name") == name);

        [Fact]
        public void InstallCopiesFilesAndRegistersProvidersNotYetInMachineConfig()
        {
            string stock = File.ReadAllText(MachineConfigPath);
            // The stock "Odbc Data Provider", listed in another case, counts as installed.
            WriteConfig(Sqlite, Unsigned, Provider("ODBC DATA PROVIDER", "Other.Odbc", "Other.Odbc.Factory", UnsignedFile));

            var (code, output) = Run("/install");

            Assert.Equal(0, code);
            Assert.Contains("Install completed", output);
            Assert.Equal(SqliteType, Entry("SQLite Data Provider").Attribute("type")!.Value);
            Assert.Equal("Unsigned.Data.Factory, ProviderInstaller.Tests, Version=1.0.0.0, Culture=neutral, PublicKeyToken=None", Entry("Unsigned Provider").Attribute("type")!.Value);
            // The count covers the stub's entries plus exactly two new ones, so the uppercase ODBC
            // name added nothing.
            Assert.Equal(5, Entries().Length);
            // The ODBC entry keeps its original invariant, which shows the installer skipped it
            // rather than overwriting it.
            Assert.Equal("System.Data.Odbc", Entry("Odbc Data Provider").Attribute("invariant")!.Value);
            // Each GAC folder is named v4.0_{version}__{token}; the unsigned file gets the literal
            // token None.
            Assert.True(File.Exists(Path.Combine(GacMsil, "Mono.Data.Sqlite", "v4.0_4.0.0.0__0738eb9f132ed756", "Mono.Data.Sqlite.dll")));
            Assert.True(File.Exists(Path.Combine(GacMsil, "Unsigned.Data", "v4.0_1.0.0.0__None", UnsignedFile)));
            Assert.Equal("dependency", File.ReadAllText(Path.Combine(GacMsil, "Unsigned.Data", "v4.0_1.0.0.0__None", "Helper.dll")));
            Assert.False(Directory.Exists(Path.Combine(GacMsil, "Other.Odbc")));
            // Before its first change, the installer saves the untouched machine.config into its
            // working folder.
            Assert.Equal(stock, File.ReadAllText(Path.Combine(dir, "machine.config.bak")));

            string installed = File.ReadAllText(MachineConfigPath);
            // A second install finds every provider already present and must leave the file
            // byte-for-byte the same.
            Assert.Contains("Nothing to install", Run("/install").Output);
            Assert.Equal(installed, File.ReadAllText(MachineConfigPath));

            // With no machine.config to copy, the install fails and says so in its exit code.
            File.Delete(MachineConfigPath);
            (code, output) = Run("/install");
            Assert.Equal(3, code);
            Assert.Contains("Install failed", output);
        }

        [Fact]
        public void InstallPassesOverCommentsAndReadsEscapedText()
        {
            // The provider element now holds an XML comment and an escaped ampersand, so parsing
            // must skip the comment and unescape the entity.
            WriteConfig(Provider("SQLite Data Provider", "Mono.Data.Sqlite", "Mono.Data.Sqlite.SqliteFactory", "Mono.Data.Sqlite.dll", "<!-- c -->", "R&amp;D provider"));

            var (code, output) = Run("/install");

            Assert.Equal(0, code);
            Assert.Contains("Install completed", output);
            Assert.Equal("R&D provider", Entry("SQLite Data Provider").Attribute("description")!.Value);
        }

        [Fact]
        public void UninstallRemovesEntriesAndFolders()
        {
            // The stock entries are kept as strings so the uninstall can be checked for exact
            // content and order.
            string[] stock = Entries().Select(e => e.ToString()).ToArray();
            WriteConfig(Sqlite, Unsigned);
            Assert.Contains("Install completed", Run("/install").Output);
            string installed = File.ReadAllText(MachineConfigPath);

            // A folder in the way of the local copy makes the uninstall fail, with its exit code.
            Directory.CreateDirectory(Path.Combine(dir, "machine.config"));
            // A folder named machine.config blocks the local copy, and the real file must stay
            // exactly as it was installed.
            var (code, output) = Run("/uninstall");
            Assert.Equal(3, code);
            Assert.Contains("Uninstall failed", output);
            Assert.Equal(installed, File.ReadAllText(MachineConfigPath));
            Directory.Delete(Path.Combine(dir, "machine.config"), true);

            (code, output) = Run("/uninstall");

            Assert.Equal(0, code);
            Assert.Contains("Uninstall completed", output);
            Assert.Equal(stock, Entries().Select(e => e.ToString()));
            // The folders the installer created are gone, but GAC_MSIL itself remains, empty.
            Assert.Empty(Directory.GetFileSystemEntries(GacMsil));
            Assert.Contains("Nothing to uninstall", Run("/uninstall").Output);
        }

        [Fact]
        public void UninstallMatchesNameInAnyCaseAndEntryWithNothingBeforeIt()
        {
            // This replaces machine.config with a single entry that has no whitespace or sibling
            // before it.
            File.WriteAllText(MachineConfigPath, "<configuration><system.data><DbProviderFactories><add name=\"My Data Provider\" invariant=\"My.Data\" " +
                "description=\"Mine\" type=\"My.Data.Factory, ProviderInstaller.Tests, Version=1.0.0.0, Culture=neutral, PublicKeyToken=None\"/></DbProviderFactories></system.data></configuration>");
            // The uppercase name must still match the mixed-case entry above.
            WriteConfig(Provider("MY DATA PROVIDER", "My.Data", "My.Data.Factory", UnsignedFile));

            var (code, output) = Run("/uninstall");

            Assert.Equal(0, code);
            Assert.Contains("Uninstall completed", output);
            Assert.Empty(Entries());
        }

        [Fact]
        public void NoArgumentExitsWithOne()
        {
            string stock = File.ReadAllText(MachineConfigPath);
            WriteConfig(Sqlite);

            var (code, output) = Run();

            Assert.Equal(1, code);
            Assert.Contains("No argument failed", output);
            Assert.Equal(stock, File.ReadAllText(MachineConfigPath));
        }

        [Fact]
        public void MissingOrIncompleteConfigurationExitsWithTwoBeforeAnyChange()
        {
            string stock = File.ReadAllText(MachineConfigPath);
            // Without a culture element the provider definition is incomplete.
            string noCulture = Sqlite.Replace("<culture>neutral</culture>", "");

            // Nope.dll is never copied into the folder, so the file check fails.
            string missingFile = Provider("Missing Provider", "Missing.Data", "Missing.Data.Factory", "Nope.dll");

            // null means no ProviderInstaller.xml has been written yet. It has to come first,
            // because each later WriteConfig overwrites that file.
            foreach (string? config in new[] { null, noCulture, missingFile })
            {
                if (config != null)
                    WriteConfig(config);

                var (code, output) = Run("/install");

                Assert.Equal(2, code);
                Assert.Contains("Configuration file missing or corrupted", output);
                Assert.Equal(stock, File.ReadAllText(MachineConfigPath));
                // GAC_MSIL still does not exist, so the configuration is checked before any folder
                // is created.
                Assert.False(Directory.Exists(GacMsil));
            }
        }
    }
}
