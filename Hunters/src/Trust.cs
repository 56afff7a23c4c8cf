/*
 * Checks that a release manifest came from the trusted signer and describes a safe, current
 * release before anything acts on it. Verify parses a JSON envelope and checks the ECDSA signature
 * over the raw payload bytes with VerifySignature. Only after that does it parse and range-check
 * the release. TrustedUri limits every feed and download URL to the origin host.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Hunters;

public static class Trust
{
	public const string Origin = "https://downloads.starfall-launcher.example";
	public const string Feed = Origin + "/releases/stable.json";
	/// <summary>
	/// Accepts only https on the origin's host and default port, with no user info, query or
	/// fragment.
	/// </summary>
	public static Uri TrustedUri(string url)
	{
		var uri=new Uri(url,UriKind.Absolute);
		if(uri.Scheme!="https"||uri.Host!=new Uri(Origin).Host||!uri.IsDefaultPort||uri.UserInfo.Length>0||uri.Fragment.Length>0||uri.Query.Length>0)throw new InvalidDataException("Release URL is outside the trusted download host.");
		return uri;
	}
	/// <summary>
	/// Tries the main key first, then the optional recovery key, reusing one ECDsa object because
	/// ImportFromPem replaces its key.
	/// </summary>
	internal static bool VerifySignature(byte[] payload,byte[] signature,string publicKey,string? recoveryPublicKey)
	{
		using var ecdsa=ECDsa.Create();
		ecdsa.ImportFromPem(publicKey);
		if(ecdsa.VerifyData(payload,signature,HashAlgorithmName.SHA256))return true;
		if(recoveryPublicKey==null)return false;
		ecdsa.ImportFromPem(recoveryPublicKey);
		return ecdsa.VerifyData(payload,signature,HashAlgorithmName.SHA256);
	}
	public static Release Verify(string json,string publicKey,long minimumSequence,DateTimeOffset now,string? recoveryPublicKey=null)
	{
		// The size cap applies before deserializing, and the signature is checked before the
		// payload is parsed as a Release.
		if(json.Length>65536)throw new InvalidDataException("Release manifest is too large.");
		var env=JsonSerializer.Deserialize<Envelope>(json)??throw new InvalidDataException("Missing manifest.");
		var payload=Convert.FromBase64String(env.Payload);var signature=Convert.FromBase64String(env.Signature);
		if(!VerifySignature(payload,signature,publicKey,recoveryPublicKey))throw new InvalidDataException("Release signature did not verify. No files were installed.");
		var r=JsonSerializer.Deserialize<Release>(payload)??throw new InvalidDataException("Missing release.");
		// The sequence must be at least 1 and at least the given floor. The version needs 2 to 4
		// numeric parts, the size must be 1 byte to 8 GiB, and the hash 64 hex digits. The expiry
		// must be after now but no more than 91 days ahead.
		if(r.Schema!=1||r.Sequence<1||r.Sequence<minimumSequence||!Regex.IsMatch(r.Version??"",@"^\d+(\.\d+){1,3}$")||r.Bytes<1||r.Bytes>8L*1024*1024*1024||!Regex.IsMatch(r.Sha256??"",@"^[a-fA-F0-9]{64}$")||r.Expires<=now||r.Expires>now.AddDays(91))throw new InvalidDataException("Release is expired, older than an accepted release, or invalid.");
		TrustedUri(r.Url);
		// ArchiveRoot must be one plain folder name, never . or .., and the entry point name is
		// fixed.
		if(!Regex.IsMatch(r.ArchiveRoot??"",@"^[a-zA-Z0-9_.-]+$")||r.ArchiveRoot is "."or".."||r.EntryPoint!="StarfallHunters.exe")throw new InvalidDataException("Invalid release layout.");
		return r;
	}
}
