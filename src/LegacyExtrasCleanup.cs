/*
 * Removes files left by an older install layout under the given root, but only when they can be
 * recognized as the old ones. These are a tool script whose SHA-256 matches a fixed value, the
 * tools folder once it is empty, and a small readme that names both the old launcher series and
 * the core executable. IO and access errors are ignored.
 */
using System.Security.Cryptography;

internal static class LegacyExtrasCleanup
{
	private const string KnownToolHash="e22b02fb0d9f9b8b02d3ea2ddacad6d6345bbefddbc05279ba54f56ca63d69ba";
	public static void Cleanup(string root)
	{
		string toolsDir=Path.Combine(root,"tools");
		TryRemoveKnownTool(Path.Combine(toolsDir,"Make-Manifest.ps1"));
		// Runs after the script is removed, so the folder can already be empty at this point.
		TryRemoveEmptyDirectory(toolsDir);
		TryRemoveKnownReadme(Path.Combine(root,"README.txt"));
	}
	private static void TryRemoveKnownTool(string path)
	{
		try
		{
			if(!File.Exists(path))return;
			bool matches;
			using(FileStream input=File.OpenRead(path))
			{
				string actual=Convert.ToHexString(SHA256.HashData(input));
				matches=actual.Equals(KnownToolHash,StringComparison.OrdinalIgnoreCase);
			}
			// The stream is closed by this point, because an open handle would block the delete. A
			// script that has been edited keeps its file.
			if(matches)
				File.Delete(path);
		}
		catch(IOException){}
		catch(UnauthorizedAccessException){}
	}
	private static void TryRemoveEmptyDirectory(string path)
	{
		try
		{
			if(Directory.Exists(path)&&!Directory.EnumerateFileSystemEntries(path).Any())
				Directory.Delete(path);
		}
		catch(IOException){}
		catch(UnauthorizedAccessException){}
	}
	private static void TryRemoveKnownReadme(string path)
	{
		try
		{
			if(!File.Exists(path))return;
			FileInfo info=new(path);
			// Files over 8 KiB are skipped without reading them.
			if(info.Length>8192)return;
			string text=File.ReadAllText(path);
			if(text.Contains("PentaClash Launcher 1.1.",StringComparison.OrdinalIgnoreCase)&&
				text.Contains("PentaClashCore.exe",StringComparison.OrdinalIgnoreCase))
				File.Delete(path);
		}
		catch(IOException){}
		catch(UnauthorizedAccessException){}
	}
}
