/*
 * Drives the launcher's self-update download against the local update server. Each test writes a
 * release file and a JSON manifest into the server's folder, calls DownloadUpdate and checks what
 * was staged beside the running test host. One server and one folder are shared by the whole
 * class, so each Publish overwrites the files of the test before it.
 */
using Microsoft.AspNetCore.Builder;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

/// <summary>Runs the update server's stand-in on a temp folder for the download tests.</summary>
public sealed class UpdateServerFixture : IDisposable
{
    internal readonly string Folder = Directory.CreateTempSubdirectory("pentaclash-updates-").FullName;
    private readonly WebApplication server;

    public UpdateServerFixture() => server = UpdateServer.Start(Folder);

    public void Dispose()
    {
        // Stopping fires ApplicationStopped, which takes the server's certificate out of the
        // user's root store again.
        server.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)server).Dispose();
    }
}

public class UpdateDownloadTests(UpdateServerFixture server) : IClassFixture<UpdateServerFixture>
{
    private const string ReleaseUrl = "https://updates.example/updates/PentaClashLauncher-v1.1.5.exe";
    private static readonly string Running = Path.GetFullPath(Environment.ProcessPath!);

    /// <summary>
    /// The release is always written under one fixed file name, whatever version is announced. The
    /// defaults give 1,052,672 random bytes, and sizeOffset or hashed make the manifest disagree
    /// with them.
    /// </summary>
    private byte[] Publish(string version, int size = 1024 * 1024 + 4096, int format = 1, string url = ReleaseUrl, int sizeOffset = 0, byte[]? hashed = null)
    {
        byte[] release = RandomNumberGenerator.GetBytes(size);
        File.WriteAllBytes(Path.Combine(server.Folder, "PentaClashLauncher-v1.1.5.exe"), release);
        File.WriteAllText(Path.Combine(server.Folder, "launcher-selfupdate.json"), JsonSerializer.Serialize(new
        {
            format, version, url, size = size + sizeOffset, sha256 = Convert.ToHexStringLower(SHA256.HashData(hashed ?? release)),
        }));
        return release;
    }

    /// <summary>
    /// Staged copies are named after the running executable with an .updating-*.new suffix and sit
    /// in its folder.
    /// </summary>
    private static string[] Staged() =>
        Directory.GetFiles(Path.GetDirectoryName(Running)!, Path.GetFileName(Running) + ".updating-*.new");

    [Fact]
    public void NewerReleaseIsDownloadedVerifiedAndStaged()
    {
        byte[] release = Publish("1.1.5");
        (long done, long size) last = default;

        var update = LauncherAutoUpdater.DownloadUpdate("startup-background", CancellationToken.None, (done, size) => last = (done, size));

        Assert.NotNull(update);
        try
        {
            Assert.Equal(release, File.ReadAllBytes(update.StagedExe));
            Assert.Equal(Running, update.RunningExe);
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(release)), update.Sha256);
            // The last progress report carries the full length as both the done count and the
            // total.
            Assert.Equal((release.LongLength, release.LongLength), last);
        }
        finally { File.Delete(update.StagedExe); }
    }

    [Fact]
    public void ReleaseNotNewerThanTheLauncherIsNotDownloaded()
    {
        Publish("1.1.4");
        Assert.Null(LauncherAutoUpdater.DownloadUpdate("game-file-check", CancellationToken.None, (_, _) => { }));
        Assert.Empty(Staged());
    }

    [Theory]
    [InlineData("other bytes' hash")]
    [InlineData("size differs from the served file")]
    [InlineData("untrusted url")]
    [InlineData("under 1 MiB")]
    [InlineData("format 2")]
    [InlineData("missing release file")]
    [InlineData("cancelled")]
    public void RefusedUpdateStagesNothing(string fault)
    {
        switch (fault)
        {
            case "other bytes' hash": Publish("1.1.5", hashed: [1, 2, 3]); break;
            // The manifest claims 1,052,673 bytes while 1,052,672 are served.
            case "size differs from the served file": Publish("1.1.5", sizeOffset: 1); break;
            case "untrusted url": Publish("1.1.5", url: ReleaseUrl + "?mirror=1"); break;
            // This is 1,048,575 bytes with a matching size, so only the 1 MiB minimum can refuse
            // it.
            case "under 1 MiB": Publish("1.1.5", size: 1024 * 1024 - 1); break;
            case "format 2": Publish("1.1.5", format: 2); break;
            case "missing release file": Publish("1.1.5"); File.Delete(Path.Combine(server.Folder, "PentaClashLauncher-v1.1.5.exe")); break;
            // Only "cancelled" reaches this branch. Its manifest is valid and the token is
            // cancelled before the call.
            default: Publish("1.1.5"); break;
        }
        using var cancel = new CancellationTokenSource();
        if (fault == "cancelled") cancel.Cancel();

        Assert.Null(LauncherAutoUpdater.DownloadUpdate("startup-background", cancel.Token, (_, _) => { }));
        Assert.Empty(Staged());
    }
}
