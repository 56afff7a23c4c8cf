/*
 * Fetches a signed launcher update manifest, checks it, downloads the installer it names and
 * checks that file again before it is run. Check reads the feed with a 64 KB cap and passes it to
 * Verify, using as the floor the higher of the caller's sequence and the one stored on disk. It
 * returns a release only when its version is newer. Download streams the installer into a random
 * partial file while hashing it, moves it to a name built from its sequence and hash, records the
 * sequence in highest.txt and removes older cached installers. VerifyInstaller hashes the saved
 * file again so a caller can check it just before running it.
 */
using System.IO;using System.Net.Http.Headers;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;
namespace Hunters;
public record LauncherRelease(int Schema,string Kind,long Sequence,string Version,string Url,long Bytes,string Sha256,DateTimeOffset Expires,string Notes);
public record LauncherInstall(string Path,LauncherRelease Release);
public sealed class LauncherUpdater:IDisposable
{
 public const string Feed="https://downloads.starfall-launcher.example/launcher/stable.json";readonly string root;readonly HttpClient http;
 /// <summary>
 /// Redirects are off unless a handler is passed in, and the infinite timeout leaves all
 /// cancellation to the token.
 /// </summary>
 public LauncherUpdater(string gameRoot,HttpMessageHandler?handler=null){root=Path.Combine(gameRoot,"launcher-update");Directory.CreateDirectory(root);Updater.NoLinks(root);http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=Timeout.InfiniteTimeSpan};http.DefaultRequestHeaders.UserAgent.ParseAdd("StarfallHuntersLauncher/1.0");http.DefaultRequestHeaders.CacheControl=new(){NoCache=true};}
 public static LauncherRelease Verify(string json,string publicKey,long floor,DateTimeOffset now,string? recoveryPublicKey=null)
 {
  if(json.Length>65536)throw new InvalidDataException("Launcher update manifest is too large.");
  // The signature is checked over the decoded payload bytes, and the release is read from those
  // same bytes rather than from the outer JSON.
  var e=JsonSerializer.Deserialize<Envelope>(json)??throw new InvalidDataException("Missing launcher manifest.");var p=Convert.FromBase64String(e.Payload);var s=Convert.FromBase64String(e.Signature);if(!Trust.VerifySignature(p,s,publicKey,recoveryPublicKey))throw new InvalidDataException("Launcher update signature did not verify.");var r=JsonSerializer.Deserialize<LauncherRelease>(p)??throw new InvalidDataException("Missing launcher release.");
  // The release must expire in the future and no more than 91 days ahead, so a release expiring in
  // 100 days is rejected; its size must lie between 1 byte and 300 MiB.
  if(r.Schema!=1||r.Kind!="launcher"||r.Sequence<floor||r.Sequence<1||!Regex.IsMatch(r.Version??"","^\\d+\\.\\d+\\.\\d+$")||r.Bytes<1||r.Bytes>300L*1024*1024||!Regex.IsMatch(r.Sha256??"","^[a-fA-F0-9]{64}$")||r.Expires<=now||r.Expires>now.AddDays(91))throw new InvalidDataException("Launcher release is expired, older, or invalid.");
  // The URL path must name the installer for the signed version, so version 2.4.1 requires a path
  // ending in Setup-2.4.1.exe under /launcher/releases/.
  if(Trust.TrustedUri(r.Url).AbsolutePath!="/launcher/releases/StarfallHuntersSetup-"+r.Version+".exe")throw new InvalidDataException("Launcher installer URL is invalid.");return r;
 }
 /// <summary>
 /// A stored value lower than builtIn never lowers the floor; a non-numeric file makes long.Parse
 /// throw.
 /// </summary>
 long Floor(long builtIn){var p=Path.Combine(root,"highest.txt");return File.Exists(p)?Math.Max(builtIn,long.Parse(File.ReadAllText(p))):builtIn;}
 public async Task<LauncherRelease?> Check(string key,string currentVersion,long currentSequence,CancellationToken ct,string? recoveryPublicKey=null)
 {
  // Reading fails as soon as the buffered data would exceed 64 KB, before any parsing.
  using var response=await http.GetAsync(Trust.TrustedUri(Feed),HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();using var input=await response.Content.ReadAsStreamAsync(ct);using var memory=new MemoryStream();var b=new byte[8192];int x;while((x=await input.ReadAsync(b,ct))>0){if(memory.Length+x>64*1024)throw new InvalidDataException("Launcher manifest is too large.");memory.Write(b,0,x);}
  // A version that is equal or older returns null before the sequence test, while a newer version
  // whose sequence is not above currentSequence is rejected as reused.
  var release=Verify(Encoding.UTF8.GetString(memory.ToArray()),key,Floor(currentSequence),DateTimeOffset.UtcNow,recoveryPublicKey);if(Version.Parse(release.Version)<=Version.Parse(currentVersion))return null;if(release.Sequence<=currentSequence)throw new InvalidDataException("Launcher update sequence was reused.");return release;
 }
 public async Task<LauncherInstall> Download(LauncherRelease release,IProgress<(int,string)>progress,CancellationToken ct)
 {
  // Sequence 7 gives setup-7-, then the first 16 hash digits, then .exe.
  Updater.NoLinks(root);var temporary=Path.Combine(root,"partial-"+Guid.NewGuid().ToString("N"));var destination=Path.Combine(root,$"setup-{release.Sequence}-{release.Sha256[..16]}.exe");
  try
  {
   // A declared Content-Length must equal the signed size; when it is absent, the byte count below
   // enforces the size instead.
   using var response=await http.GetAsync(Trust.TrustedUri(release.Url),HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is {}length&&length!=release.Bytes)throw new InvalidDataException("Launcher installer size does not match signed release.");
   using(var input=await response.Content.ReadAsStreamAsync(ct))
   using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true))
   using(var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
   {
    // Progress is total*100/Bytes, so 50 MB of 200 MB reports 25.
    var buffer=new byte[128*1024];long total=0;int read;while((read=await input.ReadAsync(buffer,ct))>0){total+=read;if(total>release.Bytes)throw new InvalidDataException("Launcher download exceeds signed size.");hash.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),ct);progress.Report(((int)(total*100/release.Bytes),$"Updating launcher: {total/1048576} / {release.Bytes/1048576} MB"));}
    // The total check catches a download that ends short.
    if(total!=release.Bytes||!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),Convert.FromHexString(release.Sha256)))throw new InvalidDataException("Launcher installer integrity check failed.");
   }
   // The partial file replaces the destination only after verification, and only if the
   // destination is not a reparse point.
   ct.ThrowIfCancellationRequested();if(File.Exists(destination)&&(File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0)throw new IOException("Launcher cache contains a link.");File.Move(temporary,destination,true);
   // The sequence is written to a random file and then moved over highest.txt, so the file is
   // replaced whole; Max keeps the stored floor from dropping.
   var floor=Path.Combine(root,"floor-"+Guid.NewGuid().ToString("N"));File.WriteAllText(floor,Math.Max(Floor(0),release.Sequence).ToString());File.Move(floor,Path.Combine(root,"highest.txt"),true);
   // Only non-link files matching the exact cache name pattern are deleted, and delete failures
   // are ignored.
   foreach(var old in Directory.GetFiles(root,"setup-*.exe"))if(old!=destination&&Regex.IsMatch(Path.GetFileName(old),"^setup-\\d+-[a-fA-F0-9]{16}\\.exe$")&&(File.GetAttributes(old)&FileAttributes.ReparsePoint)==0)try{File.Delete(old);}catch(IOException){}catch(UnauthorizedAccessException){}
   return new LauncherInstall(destination,release);
  }
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 public static void VerifyInstaller(LauncherInstall installation)
 {
  // The size and the full SHA-256 of the file must both still match the signed release.
  var path=Path.GetFullPath(installation.Path);Updater.NoLinks(Path.GetDirectoryName(path)!);if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Installer file is a link.");using var input=File.OpenRead(path);if(input.Length!=installation.Release.Bytes||!CryptographicOperations.FixedTimeEquals(SHA256.HashData(input),Convert.FromHexString(installation.Release.Sha256)))throw new InvalidDataException("Launcher installer changed before execution.");
 }
 public void Dispose()=>http.Dispose();
}
