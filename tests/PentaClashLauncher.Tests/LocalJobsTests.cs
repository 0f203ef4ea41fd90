/*
 * Checks the launcher's local start-up work on real folders: a whole Main run, core installation,
 * both folder cleanups and the status log. Most tests use a fresh temp folder, but the first
 * writes into the test binary's own folder, which Main treats as the launcher's.
 */
using Xunit;

public class LocalJobsTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("pentaclash-").FullName;

    [Fact]
    public void StartCleansTheLauncherFolderThenRefusesThePlaceholderCore()
    {
        // Main passes this folder to both cleanups, and the test expects this readme to be gone
        // afterwards.
        string readme = Path.Combine(AppContext.BaseDirectory, "README.txt");
        File.WriteAllText(readme, "PentaClash Launcher 1.1.3\nRun PentaClashCore.exe to play.\n");

        // Main returns 1 only from its catch, which logs the exception message through WriteStatus
        // first, so the log line checked next is the reason the core was refused.
        Assert.Equal(1, Program.Main());

        Assert.False(File.Exists(readme));
        Assert.Contains("Embedded visual launcher checksum differs from original.", File.ReadAllText(PerUserFolder.Log));
        // Installation made exactly one folder under Runtime but left no file in it, so a refused
        // core is not kept.
        string runtime = Assert.Single(Directory.GetDirectories(Path.Combine(PerUserFolder.Path, "PentaClash", "Runtime")));
        Assert.Empty(Directory.GetFiles(runtime));
    }

    [Fact]
    public void EnsureInstalledNeedsAFolderAndKeepsAWrongCoreAsItWas()
    {
        // An empty base folder is refused as an IOException, not as bad data.
        Assert.Throws<IOException>(() => EmbeddedCoreRuntime.EnsureInstalled(""));

        string local = NewFolder();
        Assert.Throws<InvalidDataException>(() => EmbeddedCoreRuntime.EnsureInstalled(local));
        // The failed install still created its Runtime subfolder, and writing a file where the
        // core goes shows that a second refusal leaves an existing file untouched.
        string dest = Path.Combine(Directory.GetDirectories(Path.Combine(local, "PentaClash", "Runtime"))[0], "PentaClashCore.exe");
        File.WriteAllText(dest, "altered core");
        Assert.Throws<InvalidDataException>(() => EmbeddedCoreRuntime.EnsureInstalled(local));
        Assert.Equal("altered core", File.ReadAllText(dest));
    }

    [Fact]
    public void LegacyCleanupKeepsWhatItDoesNotKnow()
    {
        string root = NewFolder(), readme = Path.Combine(root, "README.txt");
        File.WriteAllText(readme, "PentaClash Launcher 1.1.3 readme");
        LegacyExtrasCleanup.Cleanup(root);
        Assert.True(File.Exists(readme));

        // A readme that starts like the known text but is padded past 8 KiB is not treated as the
        // known file.
        File.WriteAllText(readme, "PentaClash Launcher 1.1.3 PentaClashCore.exe" + new string(' ', 8192));
        string tool = Path.Combine(root, "tools", "Make-Manifest.ps1");
        Directory.CreateDirectory(Path.GetDirectoryName(tool)!);
        File.WriteAllText(tool, "Write-Output 'edited'");
        LegacyExtrasCleanup.Cleanup(root);
        Assert.True(File.Exists(readme));
        Assert.True(File.Exists(tool));

        // Once its only file is gone, the empty tools folder is removed.
        File.Delete(tool);
        LegacyExtrasCleanup.Cleanup(root);
        Assert.False(Directory.Exists(Path.Combine(root, "tools")));
    }

    [Fact]
    public void PublicCleanupKeepsUnknownCoreAndReadOnlyIni()
    {
        string root = NewFolder(), core = Path.Combine(root, "PentaClashCore.exe"), ini = Path.Combine(root, "server.ini");
        File.WriteAllText(core, "another core");
        File.WriteAllText(ini, "[server]\nhost=play.example\n");
        File.SetAttributes(ini, FileAttributes.ReadOnly);

        EmbeddedCoreRuntime.CleanupOldPublicFiles(root);

        Assert.True(File.Exists(core));
        Assert.True(File.Exists(ini));
        Assert.True(File.GetAttributes(ini).HasFlag(FileAttributes.ReadOnly));
    }

    [Fact]
    public void LogOverSixtyFourKibIsStartedAfresh()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PerUserFolder.Log)!);
        // This is 65537 characters, one past the 64 KiB limit, so the next write starts a new log.
        File.WriteAllText(PerUserFolder.Log, new string('x', 64 * 1024 + 1));

        LauncherAutoUpdater.WriteStatus("fresh line");

        string log = File.ReadAllText(PerUserFolder.Log);
        Assert.DoesNotContain("xxx", log);
        Assert.EndsWith(" fresh line\n", log);
    }
}
