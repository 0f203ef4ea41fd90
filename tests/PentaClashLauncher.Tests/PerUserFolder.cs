using System.Runtime.CompilerServices;
using Xunit;

// The tests share the per-user folder, the launcher's folder and (for the downloads) the update
// server's folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class PerUserFolder
{
    internal static readonly string Path = Directory.CreateTempSubdirectory("pentaclash-user-").FullName;

    // On Linux the per-user application folder is $XDG_DATA_HOME when that folder exists, so no
    // test writes into the real home.
    [ModuleInitializer]
    internal static void PointAtTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);

    internal static string Log => System.IO.Path.Combine(Path, "PentaClash", "launcher-update.log");
}
