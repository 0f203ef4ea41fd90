using System.Diagnostics;

/// <summary>
/// Tidies the launcher's folder, unpacks the game core, starts it and watches it until it exits.
/// </summary>
internal static class Program
{
    [STAThread]
    internal static int Main()
    {
        // 1.1 builds left their extras in the launcher's own folder, where the game's files are.
        string root = AppContext.BaseDirectory;
        LegacyExtrasCleanup.Cleanup(root);
        EmbeddedCoreRuntime.CleanupOldPublicFiles(root);
        string core;
        try { core = EmbeddedCoreRuntime.EnsureInstalled(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            LauncherAutoUpdater.WriteStatus(e.Message);
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        using var process = Process.Start(new ProcessStartInfo(core) { UseShellExecute = false, WorkingDirectory = root })!;
        // The hook's events arrive through this thread's message queue, so it is pumped here.
        using (var watcher = FileCheckUpdateWatcher.Attach(process.Id))
        {
            while (!process.WaitForExit(50)) watcher.PumpEvents();
            watcher.FinishAfterCoreExit();
        }
        return 0;
    }
}
