/*
 * Extracts an embedded executable resource into a per-user, version-specific folder and checks it
 * against a fixed SHA-256 digest, reusing an existing copy only when its digest matches.
 * Extraction streams into a uniquely named temporary file while hashing the same bytes, and moves
 * that file into place only after the digest matches, so the destination never receives a partial
 * or mismatched copy. A separate cleanup pass deletes an older executable and a settings file from
 * a given directory, but only when their digests match known values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal static class EmbeddedCoreRuntime
{
    internal const string CoreHash = "e75fc90f10761130c1f27617543a415ee7bbd58adbf065642c6a662987214a3e";
    private const string LegacyCoreHash = "1bdfcd443ef64d9c78cd08abe1cf9072ab3711e872b3471852a4e18f9cde5fc0";
    private const string CoreResource = "PentaClash.VisualCore";

    internal static string EnsureInstalled(string local)
    {
        if (string.IsNullOrWhiteSpace(local)) throw new IOException("Windows per-user application folder is unavailable.");
        // The folder name combines the first 12 hex characters of CoreHash with the assembly
        // version, so a new build or new embedded payload lands in a fresh folder instead of
        // overwriting an existing one.
        var dir = Path.Combine(local, "PentaClash", "Runtime", "visual-" + CoreHash[..12] + "-" + typeof(EmbeddedCoreRuntime).Assembly.GetName().Version);
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, "PentaClashCore.exe");
        if (File.Exists(dest))
        {
            using var old = File.OpenRead(dest);
            // A matching existing file is returned as-is; a mismatched one falls through and is
            // later overwritten by the move.
            if (Convert.ToHexString(SHA256.HashData(old)).Equals(CoreHash, StringComparison.OrdinalIgnoreCase)) return dest;
        }
        // A random GUID name together with FileMode.CreateNew keeps concurrent launches from
        // writing into the same temporary file.
        var partial = Path.Combine(dir, "core-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(CoreResource)
                ?? throw new FileNotFoundException("Original launcher artwork is missing."))
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buffer = new byte[128 * 1024]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); hash.AppendData(buffer, 0, read); }
                output.Flush(true);
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(CoreHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Embedded visual launcher checksum differs from original.");
            }
            // The move overwrites dest, and after it succeeds partial no longer exists, so the
            // finally block only removes leftovers from a failed copy or checksum.
            File.Move(partial, dest, true);
            return dest;
        }
        finally { try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { } }
    }

    internal static void CleanupOldPublicFiles(string publicDirectory)
    {
        string old = Path.Combine(publicDirectory,"PentaClashCore.exe");
        try
        {
            if(File.Exists(old))
            {
                bool known;
                // Only a file whose digest equals the current or legacy core digest is deleted;
                // any other file at that path is left untouched.
                using(var stream=File.OpenRead(old)) known=new[]{CoreHash,LegacyCoreHash}.Contains(Convert.ToHexString(SHA256.HashData(stream)),StringComparer.OrdinalIgnoreCase);
                if(known) File.Delete(old);
            }
        }
        catch(IOException){} catch(UnauthorizedAccessException){}
        const string LegacyIniHash="70F37D88B1DA45EC340120EB7DF5658F77DB7E23D0339E04D5A5A548E2E9333E";
        string ini=Path.Combine(publicDirectory,"server.ini");
        // The read-only attribute is cleared first because File.Delete fails on read-only files;
        // IO and access errors are swallowed so cleanup failures never reach the caller.
        try { if(File.Exists(ini) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ini))).Equals(LegacyIniHash,StringComparison.OrdinalIgnoreCase)) { var att=File.GetAttributes(ini); if((att&FileAttributes.ReadOnly)!=0) File.SetAttributes(ini,att&~FileAttributes.ReadOnly); File.Delete(ini); } }
        catch(IOException){} catch(UnauthorizedAccessException){}
    }
}
