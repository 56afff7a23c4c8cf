/*
 * Downloads, verifies, unpacks and activates signed releases under one root folder, keeping small
 * records of the active, previous and highest-seen release. Check fetches the feed and hands it to
 * Trust.Verify with the highest recorded sequence as a floor. Install streams the archive into a
 * fresh staging folder, checks its size and SHA-256, unpacks it with Extract, moves it into
 * versions and swaps the records with AtomicWrite. Rollback swaps the active and previous records.
 * Reparse points are refused before most writes and deletes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Hunters;

public sealed class Updater:IDisposable
{
	private readonly string root;private readonly HttpClient http;
	public string Root=>root;
	public Updater(string root,HttpMessageHandler? transport=null)
	{
		// The root is made absolute and created before the link check, so NoLinks inspects the
		// real folder.
		this.root=Path.GetFullPath(root);Directory.CreateDirectory(this.root);NoLinks(this.root);
		foreach(var old in Directory.GetDirectories(this.root,".staging-*"))
		{
			// Leftover staging folders are deleted only when named exactly as Install names them
			// and holding no reparse point. Errors are ignored so a locked folder does not stop
			// construction.
			if(!Regex.IsMatch(Path.GetFileName(old),"^\\.staging-[a-f0-9]{32}$"))continue;
			try{NoLinks(old);if(!Directory.EnumerateFileSystemEntries(old,"*",SearchOption.AllDirectories).Any(p=>(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0))Directory.Delete(old,true);}catch(IOException){}catch(UnauthorizedAccessException){}
		}
		// Redirects are off so requests reach only URLs that TrustedUri approved, and
		// decompression is off so counted bytes match the signed size.
		var h=transport??new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None};
		// There is no client timeout; long downloads are stopped through the CancellationToken
		// instead.
		http=new HttpClient(h){Timeout=Timeout.InfiniteTimeSpan};
		http.DefaultRequestHeaders.UserAgent.ParseAdd("StarfallHuntersLauncher/1.0");
		http.DefaultRequestHeaders.CacheControl=new(){NoCache=true};
	}
	/// <summary>
	/// Walks from the path up through each ancestor; missing folders are skipped, and any existing
	/// one marked as a reparse point throws.
	/// </summary>
	public static void NoLinks(string path){for(var d=new DirectoryInfo(path);d!=null;d=d.Parent){if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Install path contains a filesystem link.");}}
	/// <summary>
	/// Returns null when the record file is missing or its folder lacks the executable, and throws
	/// if the stored folder name differs from what DirectoryName derives from the stored release.
	/// </summary>
	public Installation? Current(string name="active.json")
	{
		var f=Path.Combine(root,name);if(!File.Exists(f))return null;
		var i=JsonSerializer.Deserialize<Installation>(File.ReadAllText(f))??throw new InvalidDataException("Install record is unreadable.");
		var expected=DirectoryName(i.Release);if(i.Directory!=expected)throw new InvalidDataException("Install record path is invalid.");
		var d=Path.Combine(root,"versions",expected);NoLinks(d);
		return File.Exists(Path.Combine(d,"StarfallHunters.exe"))?i:null;
	}
	public string Executable(Installation i)=>Path.Combine(root,"versions",i.Directory,"StarfallHunters.exe");
	public long HighestSequence()
	{
		// A missing highest.txt counts as 0, and the active release's sequence is also considered,
		// so the floor never falls below what is installed.
		var recorded=File.Exists(Path.Combine(root,"highest.txt"))?long.Parse(File.ReadAllText(Path.Combine(root,"highest.txt"))):0;
		var current=Current();return Math.Max(recorded,current?.Release.Sequence??0);
	}
	public async Task<Release> Check(string key,CancellationToken ct,string? recoveryPublicKey=null)
	{
		using var response=await http.GetAsync(Trust.TrustedUri(Trust.Feed),HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
		using var stream=await response.Content.ReadAsStreamAsync(ct);using var ms=new MemoryStream();
		// The feed is read in 8 KB chunks and rejected as soon as it passes 64 KB.
		var b=new byte[8192];int n;while((n=await stream.ReadAsync(b,ct))>0){if(ms.Length+n>65536)throw new InvalidDataException("Manifest is too large.");ms.Write(b,0,n);}
		// Using HighestSequence as the minimum makes Verify reject any release older than one
		// already accepted.
		var release=Trust.Verify(Encoding.UTF8.GetString(ms.ToArray()),key,HighestSequence(),DateTimeOffset.UtcNow,recoveryPublicKey);
		// An equal sequence is accepted only when it names the same archive hash as the installed
		// release.
		var current=Current();if(current?.Release.Sequence==release.Sequence&&current.Release.Sha256!=release.Sha256)throw new InvalidDataException("A release sequence was reused for different content.");
		return release;
	}
	/// <summary>
	/// For example, sequence 42 with a hash starting ABCDEF012345 gives 42-abcdef012345. Current
	/// and CleanupVersions rely on this exact form.
	/// </summary>
	public static string DirectoryName(Release r)=>$"{r.Sequence}-{r.Sha256[..12].ToLowerInvariant()}";
	public async Task Install(Release release,IProgress<(int Percent,string Message)> progress,CancellationToken ct)
	{
		NoLinks(root);
		var staging=Path.Combine(root,".staging-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
		try
		{
			// Requires four times the archive size plus 1 GiB free; a 2 GiB release needs 9 GiB.
			var drive=new DriveInfo(Path.GetPathRoot(root)!);if(drive.AvailableFreeSpace<release.Bytes*4+1L*1024*1024*1024)throw new IOException("Not enough free disk space for a safe update.");
			var zip=Path.Combine(staging,"download.zip");
			// A declared Content-Length must equal the signed size; a missing one is allowed
			// because the loop below counts every byte.
			using(var response=await http.GetAsync(Trust.TrustedUri(release.Url),HttpCompletionOption.ResponseHeadersRead,ct)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is {} length&&length!=release.Bytes)throw new InvalidDataException("Download size does not match signed release.");using var input=await response.Content.ReadAsStreamAsync(ct);
				using var output=new FileStream(zip,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,useAsync:true);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
				var b=new byte[128*1024];long total=0;int n;
				// The download fills 0 to 75 percent: 400 MB of an 800 MB release reports 37.
				while((n=await input.ReadAsync(b,ct))>0){total+=n;if(total>release.Bytes)throw new InvalidDataException("Download exceeds signed size.");hash.AppendData(b,0,n);await output.WriteAsync(b.AsMemory(0,n),ct);progress.Report(((int)(total*75/release.Bytes),$"Downloading {total/1048576} / {release.Bytes/1048576} MB"));}
				// Both the exact byte count and the SHA-256 must match the signed values, and the
				// hash is compared in constant time.
				if(total!=release.Bytes||!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),Convert.FromHexString(release.Sha256)))throw new InvalidDataException("Download integrity check failed. Your current version is unchanged.");
			}
			ct.ThrowIfCancellationRequested();progress.Report((76,"Verifying and unpacking game..."));
			// Extract is synchronous, so it runs on the thread pool to keep the caller responsive.
			var unpack=Path.Combine(staging,"game");await Task.Run(()=>Extract(zip,unpack,release,ct),ct);
			var versions=Path.Combine(root,"versions");Directory.CreateDirectory(versions);NoLinks(versions);var active=Path.Combine(versions,DirectoryName(release));
			ct.ThrowIfCancellationRequested();
			// An existing folder for this release is kept only if it has the same file count and
			// every staged file has an identical twin there; otherwise the install fails without
			// touching it.
			if(Directory.Exists(active)){
				NoLinks(active);
				var staged=Directory.GetFiles(unpack,"*",SearchOption.AllDirectories);
				if(Directory.GetFiles(active,"*",SearchOption.AllDirectories).Length!=staged.Length)throw new IOException("Existing release directory failed verification.");
				foreach(var file in staged){ct.ThrowIfCancellationRequested();var other=Path.Combine(active,Path.GetRelativePath(unpack,file));NoLinks(Path.GetDirectoryName(other)!);
					if(!File.Exists(other)||(File.GetAttributes(other)&FileAttributes.ReparsePoint)!=0)throw new IOException("Existing release has a missing or linked file.");
					using var a=File.OpenRead(file);using var b=File.OpenRead(other);if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(a),SHA256.HashData(b)))throw new IOException("Existing release contents differ from verified download.");
				}
			}else Directory.Move(unpack,active);
			// The old active record is saved as previous.json before active.json changes, so
			// Rollback and CleanupVersions can still find the prior release.
			var previous=Current();if(previous!=null)AtomicWrite("previous.json",JsonSerializer.Serialize(previous));
			// highest.txt is raised before the switch so later checks refuse anything older.
			AtomicWrite("highest.txt",Math.Max(HighestSequence(),release.Sequence).ToString());
			AtomicWrite("active.json",JsonSerializer.Serialize(new Installation(DirectoryName(release),release)));
			// Cleanup runs after the new records exist, so the new and previous folders are
			// protected from deletion.
			CleanupVersions();progress.Report((100,"Ready to play"));
		}finally{if(Directory.Exists(staging)){NoLinks(staging);Directory.Delete(staging,true);}}
	}
	/// <summary>
	/// Validates every entry and builds a plan first, then writes in a second pass, so a bad entry
	/// is rejected before anything is unpacked.
	/// </summary>
	public static void Extract(string zip,string destination,Release r,CancellationToken ct)
	{
		using var archive=ZipFile.OpenRead(zip);if(archive.Entries.Count>100000)throw new InvalidDataException("Too many archive entries.");
		long expanded=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var plan=new List<(ZipArchiveEntry Entry,string Relative)>();
		foreach(var entry in archive.Entries)
		{
			ct.ThrowIfCancellationRequested();var name=entry.FullName.Replace('\\','/');var parts=name.TrimEnd('/').Split('/');
			// Every entry must sit under ArchiveRoot. Each segment must be a usable Windows name:
			// not blank, . or .., no trailing dot or space, no invalid characters, and no device
			// name such as NUL or COM1.
			if(parts.Length==0||parts[0]!=r.ArchiveRoot||parts.Any(p=>string.IsNullOrWhiteSpace(p)||p is "."or".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(p,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("Unsafe archive path.");
			// Rejects Unix symlinks, flagged in the file-type bits of the high word, and entries
			// carrying the Windows reparse-point attribute 0x400.
			if(((entry.ExternalAttributes>>16)&0xF000)==0xA000||( entry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("Archive contains a link.");
			// The bare root folder entry is skipped; any other single-segment entry lies beside
			// the root and is refused.
			if(parts.Length==1&&name.EndsWith('/'))continue;if(parts.Length<2)throw new InvalidDataException("Invalid archive root.");
			// Duplicates are found case-insensitively after the root folder is stripped.
			var relative=string.Join(Path.DirectorySeparatorChar,parts.Skip(1));if(!names.Add(relative))throw new InvalidDataException("Archive has duplicate paths.");
			// Limits are 20 GiB in total, 8 GiB per entry and 1000 times the compressed size. A
			// zero compressed size counts as 1, so such an entry may hold at most 1000 bytes. The
			// checked addition throws on overflow.
			expanded=checked(expanded+entry.Length);if(expanded>20L*1024*1024*1024||entry.Length>8L*1024*1024*1024||entry.Length>Math.Max(1,entry.CompressedLength)*1000)throw new InvalidDataException("Archive expansion limit exceeded.");
			plan.Add((entry,relative));
		}
		Directory.CreateDirectory(destination);NoLinks(destination);
		foreach(var item in plan)
		{
			var entry=item.Entry;var rel=item.Relative;ct.ThrowIfCancellationRequested();var path=Path.GetFullPath(Path.Combine(destination,rel));
			// The resolved path must lie strictly inside the destination folder.
			if(!path.StartsWith(Path.GetFullPath(destination)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Archive escapes installation.");
			if(entry.FullName.EndsWith('/'))Directory.CreateDirectory(path);else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);NoLinks(Path.GetDirectoryName(path)!);
				// CreateNew refuses to overwrite a file that is already there.
				using var input=entry.Open();using var output=new FileStream(path,FileMode.CreateNew);var b=new byte[128*1024];long total=0;int n;
				// Bytes are counted against the declared length, so an entry can write neither
				// more nor less than it claims.
				while((n=input.Read(b))>0){ct.ThrowIfCancellationRequested();total+=n;if(total>entry.Length)throw new InvalidDataException("Invalid expanded size.");output.Write(b,0,n);}
				if(total!=entry.Length)throw new InvalidDataException("Truncated archive entry.");
			}
		}
		var bin=Path.Combine(destination,"StarfallSiege","Binaries","Win64");
		// The package must hold the launcher executable at its top level and at least one of the
		// two named binaries under Win64.
		if(!File.Exists(Path.Combine(destination,"StarfallHunters.exe"))||(!File.Exists(Path.Combine(bin,"StarfallSiege.exe"))&&!File.Exists(Path.Combine(bin,"StarfallSiege-Win64-Shipping.exe"))))throw new InvalidDataException("Game executables are missing from the package.");
	}
	/// <summary>
	/// Writes a uniquely named temp file in root, flushes it to disk, then renames it over the
	/// target, so the record is replaced by one move instead of being rewritten in place.
	/// </summary>
	private void AtomicWrite(string name,string value)
	{var temp=Path.Combine(root,".record-"+Guid.NewGuid().ToString("N"));using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){using var writer=new StreamWriter(stream,new UTF8Encoding(false),1024,leaveOpen:true);writer.Write(value);writer.Flush();stream.Flush(true);}File.Move(temp,Path.Combine(root,name),overwrite:true);}
	/// <summary>
	/// Swaps the active and previous records after Current has validated the previous one; when
	/// there is no valid active record, previous.json is left as it is.
	/// </summary>
	public void Rollback()
	{
		var previous=Current("previous.json")??throw new IOException("No previous installation is available.");var active=Current();
		AtomicWrite("active.json",JsonSerializer.Serialize(previous));if(active!=null)AtomicWrite("previous.json",JsonSerializer.Serialize(active));
	}
	private void CleanupVersions()
	{
		// Folders named by the active and previous records are kept. Others matching the
		// sequence-hash pattern are deleted unless they contain a reparse point, and errors are
		// ignored.
		var protectedNames=new[]{Current("active.json")?.Directory,Current("previous.json")?.Directory};
		foreach(var dir in Directory.GetDirectories(Path.Combine(root,"versions")))if(!protectedNames.Contains(Path.GetFileName(dir))&&Regex.IsMatch(Path.GetFileName(dir),"^\\d+-[a-f0-9]{12}$")){try{NoLinks(dir);if(Directory.EnumerateFileSystemEntries(dir,"*",SearchOption.AllDirectories).Any(p=>(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0))continue;Directory.Delete(dir,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
	}
	public void Dispose()=>http.Dispose();
}
