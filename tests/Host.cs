/*
 * Acts as the download server inside the test process and as the signer of its manifests.
 * SendAsync answers each request from Files by URL path, with 200 and the stored bytes or 404.
 * Sign serializes a payload to JSON, signs those bytes with one of two fresh P-256 key pairs and
 * wraps both in an Envelope. Publish builds on Zip, Hash and Serve: it stores a package and a
 * signed manifest in Files so the updaters under test can fetch them. Reporter turns a lambda into
 * an IProgress.
 */
using System.IO.Compression;using System.Net;using System.Security.Cryptography;using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;using Org.BouncyCastle.Crypto;using Org.BouncyCastle.Crypto.Generators;using Org.BouncyCastle.Crypto.Parameters;using Org.BouncyCastle.OpenSsl;using Org.BouncyCastle.Security;
namespace Hunters.Tests;
/// <summary>
/// The download host in-process: serves Files by path (404 otherwise) and signs manifests with its own keys.
/// </summary>
sealed class Host:HttpMessageHandler
{
	/// <summary>
	/// Keyed by absolute path only, so host and query are never compared. A later write to the same
	/// path replaces the earlier one, which is how republishing changes the feed.
	/// </summary>
	public readonly Dictionary<string,byte[]> Files=new();
	/// <summary>
	/// Every Host makes new keys, so a manifest signed by another Host never matches this one's
	/// Key.
	/// </summary>
	public readonly AsymmetricCipherKeyPair ReleasePair=NewKey(),RecoveryPair=NewKey();
	public string Key=>Pem(ReleasePair.Public);public string RecoveryKey=>Pem(RecoveryPair.Public);
	static AsymmetricCipherKeyPair NewKey(){var g=new ECKeyPairGenerator();g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1,new SecureRandom()));return g.GenerateKeyPair();}
	static string Pem(AsymmetricKeyParameter key){using var w=new StringWriter();var p=new PemWriter(w);p.WriteObject(key);p.Writer.Flush();return w.ToString();}
	public static string Sign(object payload,AsymmetricCipherKeyPair key)
	{
		// The envelope carries base64 of exactly the bytes that were signed, so a verifier checks
		// the signature over what it decodes rather than over a re-serialization.
		var bytes=JsonSerializer.SerializeToUtf8Bytes(payload);var s=SignerUtilities.GetSigner("SHA256withPLAIN-ECDSA");s.Init(true,key.Private);s.BlockUpdate(bytes,0,bytes.Length);
		return JsonSerializer.Serialize(new Envelope(Convert.ToBase64String(bytes),Convert.ToBase64String(s.GenerateSignature())));
	}
	/// <summary>
	/// Always signs with the release key; recovery-key manifests go through Sign directly.
	/// </summary>
	public void Serve(string path,object payload)=>Files[path]=System.Text.Encoding.UTF8.GetBytes(Sign(payload,ReleasePair));
	/// <summary>
	/// Uppercase hex with the dashes removed, 64 characters for SHA-256.
	/// </summary>
	public static string Hash(byte[] data){using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","");}
	/// <summary>
	/// A game package: the given entries, or by default the two executables Extract requires, under "game/".
	/// </summary>
	public static byte[] Zip(params string[] entries)
	{
		if(entries.Length==0)entries=["game/StarfallHunters.exe","game/StarfallSiege/Binaries/Win64/StarfallSiege.exe"];
		// leaveOpen keeps ms usable after the archive is disposed, and the archive must be
		// disposed before ToArray so its central directory is written. Each entry's text is its
		// own name.
		using var ms=new MemoryStream();using(var zip=new ZipArchive(ms,ZipArchiveMode.Create,true))foreach(var e in entries){using var w=new StreamWriter(zip.CreateEntry(e).Open());w.Write(e);}
		return ms.ToArray();
	}
	/// <summary>
	/// Publishes a game release: its package at /game-sequence.zip and its signed manifest at the feed.
	/// </summary>
	public Release Publish(long sequence,string version="1.0.0",byte[]? package=null)
	{
		package??=Zip();var r=new Release(1,sequence,version,$"{Trust.Origin}/game-{sequence}.zip",package.Length,Hash(package),"game","StarfallHunters.exe",DateTimeOffset.UtcNow.AddDays(30),"notes "+version);
		// Only one feed path exists, so each Publish replaces the previous manifest while older
		// packages stay served.
		Files[$"/game-{sequence}.zip"]=package;Serve("/releases/stable.json",r);return r;
	}
	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct)=>Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsolutePath,out var body)?new HttpResponseMessage(HttpStatusCode.OK){Content=new ByteArrayContent(body)}:new HttpResponseMessage(HttpStatusCode.NotFound));
}
/// <summary>
/// Calls the lambda synchronously on the reporting thread, so a callback such as cts.Cancel takes
/// effect at the moment of the report.
/// </summary>
sealed class Reporter(Action<(int Percent,string Message)> report):IProgress<(int Percent,string Message)>{public void Report((int Percent,string Message) value)=>report(value);}
