/*
 * Checks a small JSON manifest for a newer launcher build and downloads it into a uniquely named
 * file beside the running executable, verifying its size and SHA-256 along the way. DownloadUpdate
 * returns a PendingUpdate only after the staged file has fully verified; in every other case the
 * staged file is deleted. InstallPending hands that record to a hidden PowerShell helper, which
 * waits for this process to exit, checks the hash again, swaps the files and restarts the
 * launcher. Each step appends to a size-capped log file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class LauncherAutoUpdater
{
	private const string UpdateManifestUrl = "https://updates.example/updates/launcher-selfupdate.json";
	private const string AllowedHost = "updates.example";
	/// <summary>
	/// Bounds for the manifest's "size" value: 1 MiB to 180 MiB. A size outside this range stops
	/// the update before any download starts.
	/// </summary>
	private const long MaximumExeSize = 180L * 1024 * 1024;
	private const int MinimumExeSize = 1024 * 1024;
	/// <summary>
	/// Accepts only an absolute HTTPS URL on the allowed host and port 443, with no user info,
	/// query or fragment, whose path has the release prefix and ends in ".exe". Any other URL
	/// throws InvalidDataException, which DownloadUpdate catches and logs as a skipped update.
	/// </summary>
	private static Uri TrustedReleaseUrl(string url)
	{
		if(!Uri.TryCreate(url,UriKind.Absolute,out Uri?u)||u.Scheme!=Uri.UriSchemeHttps||
			!u.Host.Equals(AllowedHost,StringComparison.OrdinalIgnoreCase)||
			!string.IsNullOrEmpty(u.UserInfo)||u.Port!=443||
			!u.AbsolutePath.StartsWith("/updates/PentaClashLauncher-v",StringComparison.Ordinal)||
			!u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||
			!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment))
			throw new InvalidDataException("Update URL is not a trusted release file.");
		return u;
	}
	internal static PendingUpdate? DownloadUpdate(string reason,CancellationToken cancel,Action<long,long> reportProgress)
	{
		// tempExe and completed together drive the finally block: the staged file is removed
		// unless completed was set just before returning.
		string? tempExe=null;
		bool completed=false;
		WriteStatus("Launcher update check requested: "+reason);
		try
		{
			string running=Environment.ProcessPath??throw new IOException("Launcher path unavailable.");
			// Made absolute so the staged file name and the helper's paths do not depend on the
			// working directory.
			running=Path.GetFullPath(running);
			cancel.ThrowIfCancellationRequested();
			using HttpClient http=new(new HttpClientHandler
			{
				AllowAutoRedirect=false,
				AutomaticDecompression=DecompressionMethods.None
			});
			// Matches the download budget; the linked token sources below set tighter limits for
			// each request.
			http.Timeout=TimeSpan.FromMinutes(6);
			using CancellationTokenSource manifestCancel=CancellationTokenSource.CreateLinkedTokenSource(cancel);
			// The manifest gets 7 seconds, and it is also cancelled if the caller's token fires.
			manifestCancel.CancelAfter(TimeSpan.FromSeconds(7));
			using HttpResponseMessage manifestResponse=http.GetAsync(UpdateManifestUrl,
				HttpCompletionOption.ResponseHeadersRead,manifestCancel.Token).GetAwaiter().GetResult();
			// Redirects are disabled, so a 3xx response also ends up here as a failure.
			if(manifestResponse.StatusCode!=HttpStatusCode.OK)
				throw new HttpRequestException("Update manifest HTTP "+(int)manifestResponse.StatusCode);
			if(manifestResponse.Content.Headers.ContentLength is {} manifestLength&&manifestLength>16*1024)
				throw new InvalidDataException("Update manifest is too large.");
			string manifestJson=manifestResponse.Content.ReadAsStringAsync(manifestCancel.Token).GetAwaiter().GetResult();
			// Repeats the 16 KiB limit on the text actually read, because Content-Length may be
			// missing.
			if(manifestJson.Length>16*1024)throw new InvalidDataException("Update manifest is too large.");
			using JsonDocument manifestDoc=JsonDocument.Parse(manifestJson);
			JsonElement root=manifestDoc.RootElement;
			if(root.GetProperty("format").GetInt32()!=1)throw new InvalidDataException("Unsupported launcher update format.");
			if(!Version.TryParse(root.GetProperty("version").GetString(),out Version? latestVersion))
				throw new InvalidDataException("Invalid launcher version.");
			// Fallback for when the assembly carries no version.
			Version current=Assembly.GetExecutingAssembly().GetName().Version??new Version("1.1.4");
			// An equal or older manifest version returns null without downloading anything.
			if(latestVersion<=current)
			{
				WriteStatus("Launcher is current: "+current+" (latest: "+latestVersion+").");
				return null;
			}
			Uri downloadUrl=TrustedReleaseUrl(root.GetProperty("url").GetString()??throw new InvalidDataException("Update URL missing."));
			long expectedBytes=root.GetProperty("size").GetInt64();
			if(expectedBytes<MinimumExeSize||expectedBytes>MaximumExeSize)
				throw new InvalidDataException("Unreasonable launcher update size.");
			string expectedHex=root.GetProperty("sha256").GetString()??"";
			// Requires exactly 64 hex digits in either case; the digest comparison below ignores
			// case.
			if(expectedHex.Length!=64||!expectedHex.All(static c=>c is>='0'and<='9' or>='a'and<='f'or>='A'and<='F'))
				throw new InvalidDataException("Invalid update SHA256.");
			// A random N-format GUID (32 hex digits) keeps repeated attempts from colliding, and
			// FileMode.CreateNew below fails rather than overwrite an existing file.
			tempExe=running+".updating-"+Guid.NewGuid().ToString("N")+".new";
			using CancellationTokenSource downloadCancel=CancellationTokenSource.CreateLinkedTokenSource(cancel);
			downloadCancel.CancelAfter(TimeSpan.FromMinutes(6));
			// Reports 0 of the expected total before the request, so progress is shown even while
			// waiting for headers.
			reportProgress(0,expectedBytes);
			using HttpResponseMessage response=http.GetAsync(downloadUrl,
				HttpCompletionOption.ResponseHeadersRead,downloadCancel.Token).GetAwaiter().GetResult();
			if(response.StatusCode!=HttpStatusCode.OK)
				throw new HttpRequestException("Update download HTTP "+(int)response.StatusCode);
			// A declared length that differs from the manifest is rejected before any body bytes
			// are read.
			if(response.Content.Headers.ContentLength is {} downloadLength&&downloadLength!=expectedBytes)
				throw new InvalidDataException("Update size differs from manifest.");
			using Stream networkStream=response.Content.ReadAsStream(downloadCancel.Token);
			using FileStream output=new(tempExe,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024);
			using IncrementalHash sha256=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			byte[] buffer=new byte[128*1024];
			long received=0;
			int read;
			while((read=networkStream.ReadAsync(buffer.AsMemory(),downloadCancel.Token).AsTask().GetAwaiter().GetResult())>0)
			{
				received+=read;
				// Checked before writing, so the staged file never grows past the size in the
				// manifest.
				if(received>expectedBytes)throw new InvalidDataException("Downloaded data exceeds expected size.");
				output.Write(buffer,0,read);
				sha256.AppendData(buffer,0,read);
				reportProgress(received,expectedBytes);
			}
			// Flushes through to disk so the file the helper will hash is complete.
			output.Flush(true);
			// ToHexString returns uppercase, so it is compared to the manifest value without
			// regard to case.
			string actual=Convert.ToHexString(sha256.GetHashAndReset());
			// A short download fails here even if the server closed the stream without an error.
			if(received!=expectedBytes||!actual.Equals(expectedHex,StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Downloaded launcher checksum mismatch.");
			// A cancellation that arrives this late still discards the verified file, because
			// completed is still false.
			cancel.ThrowIfCancellationRequested();
			completed=true;
			Log("Update staged: "+current+" -> "+latestVersion);
			// The expected hash is passed along so the helper can re-verify the file after this
			// process exits.
			return new PendingUpdate(running,tempExe,expectedHex);
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
			HttpRequestException or OperationCanceledException or JsonException or InvalidDataException or ArgumentException or InvalidOperationException)
		{
			// Only the listed exception types become a logged skip; others propagate, but the
			// finally block still removes the staged file.
			Log("Auto-update skipped: "+ex.GetType().Name+": "+ex.Message);
			return null;
		}
		finally
		{
			if(tempExe!=null&&!completed&&File.Exists(tempExe))
			{
				try{File.Delete(tempExe);}catch(IOException){}
			}
		}
	}
	internal static void InstallPending(PendingUpdate update)
	{
		// Passes this process's ID so the helper waits for it to exit before touching the
		// executable.
		StartSwapHelper(update.RunningExe,update.StagedExe,update.Sha256,Environment.ProcessId);
		Log("Replacement helper started after main window closed.");
	}
	/// <summary>
	/// Base64 of the UTF-8 full path lets any path sit inside a single-quoted PowerShell string
	/// without escaping.
	/// </summary>
	private static string B64(string value)=>Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(value)));
	private static void StartSwapHelper(string old,string next,string sha,int pid)
	{
		// Exit codes: 10 if the process is still running after 300 polls of 100 ms, 11 if the
		// staged file is missing, 12 on a hash mismatch, 13 if replacing or starting failed after
		// a backup existed (the backup is swapped back and restarted first), and 14 after 60
		// failed tries 150 ms apart.
		string script="""
$ErrorActionPreference='Stop'
$running=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__OLD__'))
$pending=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__NEW__'))
$backup=$running+'.previous-version'
$sha='__SHA__'
$waitFor=__PID__
for($i=0;$i -lt 300;$i++){
  if(-not (Get-Process -Id $waitFor -ErrorAction SilentlyContinue)){break}
  Start-Sleep -Milliseconds 100
}
if(Get-Process -Id $waitFor -ErrorAction SilentlyContinue){exit 10}
if(-not (Test-Path -LiteralPath $pending -PathType Leaf)){exit 11}
if((Get-FileHash -LiteralPath $pending -Algorithm SHA256).Hash.ToLowerInvariant() -ne $sha){exit 12}
for($i=0;$i -lt 60;$i++){
  try{
    if(Test-Path -LiteralPath $backup){Remove-Item -LiteralPath $backup -Force}
    [IO.File]::Replace($pending,$running,$backup,$true)
    Start-Process -FilePath $running -WorkingDirectory ([IO.Path]::GetDirectoryName($running)) -ErrorAction Stop
    if(Test-Path -LiteralPath $backup){Remove-Item -LiteralPath $backup -Force}
    exit 0
  }catch{
    if(Test-Path -LiteralPath $backup){
      try{
        [IO.File]::Replace($backup,$running,$pending,$true)
        Start-Process -FilePath $running -WorkingDirectory ([IO.Path]::GetDirectoryName($running))
      }catch{}
      exit 13
    }
    Start-Sleep -Milliseconds 150
  }
}
exit 14
""".Replace("__OLD__",B64(old))
			.Replace("__NEW__",B64(next))
			.Replace("__SHA__",sha.ToLowerInvariant())
			.Replace("__PID__",pid.ToString(CultureInfo.InvariantCulture));
		// Built from the system folder rather than resolved through PATH.
		string shell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
			"WindowsPowerShell","v1.0","powershell.exe");
		if(!File.Exists(shell))throw new FileNotFoundException("System update helper not found.",shell);
		ProcessStartInfo psi=new(shell)
		{
			UseShellExecute=false,
			CreateNoWindow=true,
			WorkingDirectory=Path.GetDirectoryName(old)
		};
		// -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode.
		foreach(string arg in new[]{"-NoLogo","-NoProfile","-NonInteractive","-WindowStyle","Hidden",
			"-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes(script))})
			psi.ArgumentList.Add(arg);
		using Process helper=Process.Start(psi)??throw new IOException("Unable to start launcher replacement helper.");
	}
	public static void WriteStatus(string message)
	{
		Log(message);
	}
	private static void Log(string message)
	{
		try
		{
			string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PentaClash");
			Directory.CreateDirectory(dir);
			string path=Path.Combine(dir,"launcher-update.log");
			// The log is deleted once it passes 64 KiB and then starts over.
			if(File.Exists(path)&&new FileInfo(path).Length>64*1024)File.Delete(path);
			File.AppendAllText(path,DateTimeOffset.Now.ToString("u")+" "+message+"\n");
		}
		catch
		{
		}
	}

	/// <summary>
	/// Carries the paths and expected hash from DownloadUpdate to InstallPending.
	/// </summary>
	internal sealed record PendingUpdate(string RunningExe,string StagedExe,string Sha256);
}
