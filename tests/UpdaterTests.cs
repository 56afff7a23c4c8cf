/*
 * Exercises Updater and Trust against an in-process Host, each test with a fresh temp root. The
 * Install helper publishes, checks and installs the same way a real update does, so signatures,
 * sequence floors and package hashes are all in the path. Other tests call Trust.Verify,
 * Trust.TrustedUri and Updater.Extract directly with crafted inputs. They assert the state on
 * disk: the versions folder, the active and previous records, highest.txt and leftover staging
 * folders.
 */
using System.IO.Compression;using System.Text.Json;
namespace Hunters.Tests;
public sealed class UpdaterTests:IDisposable
{
	readonly string root=Path.Combine(Path.GetTempPath(),"hunters-"+Guid.NewGuid().ToString("N"));readonly Host host=new();readonly Updater updater;
	public UpdaterTests()=>updater=new Updater(root,host);
	public void Dispose(){updater.Dispose();Directory.Delete(root,true);}
	/// <summary>
	/// Publishes a release, then checks and installs it as LauncherForm does.
	/// </summary>
	async Task<Release> Install(long sequence,string version="1.0.0"){var published=host.Publish(sequence,version);await updater.Install(await updater.Check(host.Key,default),new Reporter(_=>{}),default);return published;}
	/// <summary>
	/// Sorted by name so the result can be compared with an expected array.
	/// </summary>
	string[] Versions()=>Directory.GetDirectories(Path.Combine(root,"versions")).Select(Path.GetFileName).OrderBy(n=>n).ToArray();
	[Fact]public async Task Check_returns_the_signed_release()=>Assert.Equal(host.Publish(1),await updater.Check(host.Key,default));
	[Fact]public async Task First_install_unpacks_the_verified_package_and_records_it()
	{
		var r=await Install(1);
		var current=updater.Current()!;Assert.Equal(r,current.Release);Assert.Equal(Updater.DirectoryName(r),current.Directory);
		Assert.Equal(Path.Combine(root,"versions",current.Directory,"StarfallHunters.exe"),updater.Executable(current));Assert.Equal("game/StarfallHunters.exe",File.ReadAllText(updater.Executable(current)));
		// A first install writes no previous record and leaves no staging folders.
		Assert.Equal("1",File.ReadAllText(Path.Combine(root,"highest.txt")));Assert.Null(updater.Current("previous.json"));Assert.Empty(Directory.GetDirectories(root,".staging-*"));
	}
	[Fact]public async Task Update_records_the_previous_release_and_cleans_older_versions()
	{
		var first=await Install(1);var second=await Install(2,"1.1.0");
		Assert.Equal(second,updater.Current()!.Release);Assert.Equal(first,updater.Current("previous.json")!.Release);
		var third=await Install(3,"1.2.0");
		// After a third install only the active and previous version folders remain; the first one
		// is deleted.
		Assert.Equal(second,updater.Current("previous.json")!.Release);Assert.Equal(new[]{Updater.DirectoryName(second),Updater.DirectoryName(third)},Versions());Assert.Equal("3",File.ReadAllText(Path.Combine(root,"highest.txt")));
	}
	[Fact]public async Task Rollback_swaps_the_active_and_previous_records()
	{
		// With no records yet, Rollback throws.
		Assert.Throws<IOException>(()=>updater.Rollback());
		var first=await Install(1);var second=await Install(2,"1.1.0");
		// The sequence floor stays at 2 even though the active release is sequence 1.
		updater.Rollback();Assert.Equal(first,updater.Current()!.Release);Assert.Equal(second,updater.Current("previous.json")!.Release);Assert.Equal(2,updater.HighestSequence());
	}
	[Fact]public async Task Cancelled_install_leaves_the_active_record_as_it_was()
	{
		var first=await Install(1);var second=host.Publish(2,"1.1.0");
		using var cts=new CancellationTokenSource();
		// The token is cancelled at the first progress report. ThrowsAny also accepts subclasses
		// of OperationCanceledException.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>updater.Install(second,new Reporter(_=>cts.Cancel()),cts.Token));
		// The new version's folder and staging files are gone, and no previous record was written.
		Assert.Equal(first,updater.Current()!.Release);Assert.Null(updater.Current("previous.json"));Assert.Equal(new[]{Updater.DirectoryName(first)},Versions());Assert.Empty(Directory.GetDirectories(root,".staging-*"));
	}
	[Fact]public void Verify_refuses_other_keys_and_changed_payloads_and_takes_the_recovery_key()
	{
		var r=host.Publish(1);var now=DateTimeOffset.UtcNow;
		// A signature from another Host's key fails even when a recovery key is supplied.
		Assert.Throws<InvalidDataException>(()=>Trust.Verify(Host.Sign(r,new Host().ReleasePair),host.Key,0,now,host.RecoveryKey));
		// A recovery-key signature is accepted only when the recovery key is passed, as the next
		// line shows.
		Assert.Throws<InvalidDataException>(()=>Trust.Verify(Host.Sign(r,host.RecoveryPair),host.Key,0,now));
		Assert.Equal(r,Trust.Verify(Host.Sign(r,host.RecoveryPair),host.Key,0,now,host.RecoveryKey));
		// The original signature is kept while the payload is swapped to sequence 9, so
		// verification must fail.
		var changed=JsonSerializer.Deserialize<Envelope>(Host.Sign(r,host.ReleasePair))! with{Payload=Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(r with{Sequence=9}))};
		Assert.Throws<InvalidDataException>(()=>Trust.Verify(JsonSerializer.Serialize(changed),host.Key,0,now,host.RecoveryKey));
	}
	[Fact]public void Verify_refuses_invalid_fields_and_expiry()
	{
		var r=host.Publish(1);var now=DateTimeOffset.UtcNow;
		// A floor equal to the release's own sequence, 1, is accepted.
		Assert.Equal(r,Trust.Verify(Host.Sign(r,host.ReleasePair),host.Key,1,now));
		// An input of 65,537 characters is refused whatever it contains.
		Assert.Throws<InvalidDataException>(()=>Trust.Verify(new string(' ',65537),host.Key,0,now));
		// Each variant changes one field and is validly signed, so only the field checks can
		// refuse it. Expiry is refused both at exactly now and 92 days ahead; Publish uses 30
		// days.
		foreach(var bad in new[]{r with{Schema=2},r with{Sequence=0},r with{Version="1"},r with{Version="1.0.0-beta"},r with{Bytes=0},r with{Sha256="abc"},r with{Expires=now},r with{Expires=now.AddDays(92)},
			r with{Url="http://downloads.starfall-launcher.example/game-1.zip"},r with{ArchiveRoot=".."},r with{ArchiveRoot="game/sub"},r with{EntryPoint="Other.exe"}})
			Assert.Throws<InvalidDataException>(()=>Trust.Verify(Host.Sign(bad,host.ReleasePair),host.Key,0,now));
	}
	[Fact]public async Task Check_refuses_a_sequence_below_the_floor_or_reused_for_other_content()
	{
		await Install(2);
		// Sequence 1 is below the installed 2 and is refused.
		host.Publish(1);await Assert.ThrowsAsync<InvalidDataException>(()=>updater.Check(host.Key,default));
		// An extra entry changes the package hash while the sequence stays 2, which gives the
		// reuse error.
		host.Publish(2,"1.0.0",Host.Zip("game/StarfallHunters.exe","game/StarfallSiege/Binaries/Win64/StarfallSiege.exe","game/extra.txt"));
		Assert.Equal("A release sequence was reused for different content.",(await Assert.ThrowsAsync<InvalidDataException>(()=>updater.Check(host.Key,default))).Message);
		// Raising highest.txt to 5 makes sequence 4 fail, so Check reads its floor from that file.
		File.WriteAllText(Path.Combine(root,"highest.txt"),"5");host.Publish(4);await Assert.ThrowsAsync<InvalidDataException>(()=>updater.Check(host.Key,default));
	}
	[Fact]public void TrustedUri_takes_only_https_on_the_origin_host()
	{
		Assert.Equal(Trust.Feed,Trust.TrustedUri(Trust.Feed).AbsoluteUri);
		// These are refused in turn: plain http, an explicit port, a longer host ending in the
		// origin's name, user info, a query and a fragment.
		foreach(var url in new[]{"http://downloads.starfall-launcher.example/a","https://downloads.starfall-launcher.example:8443/a","https://downloads.starfall-launcher.example.evil.example/a",
			"https://user@downloads.starfall-launcher.example/a","https://downloads.starfall-launcher.example/a?x=1","https://downloads.starfall-launcher.example/a#x"})
			Assert.Throws<InvalidDataException>(()=>Trust.TrustedUri(url));
	}
	[Fact]public async Task Install_refuses_a_package_of_wrong_size_or_hash()
	{
		// Flipping one bit of the last byte keeps the size, so only the hash catches it. The other
		// inputs add or remove one byte.
		var r=host.Publish(1);var package=host.Files["/game-1.zip"];var changed=(byte[])package.Clone();changed[changed.Length-1]^=1;
		foreach(var bad in new[]{package.Concat(new byte[1]).ToArray(),package.Take(package.Length-1).ToArray(),changed})
		{host.Files["/game-1.zip"]=bad;await Assert.ThrowsAsync<InvalidDataException>(()=>updater.Install(r,new Reporter(_=>{}),default));}
		// Failed installs record no release and remove their staging folders.
		Assert.Null(updater.Current());Assert.Empty(Directory.GetDirectories(root,".staging-*"));
	}
	/// <summary>
	/// The cases are a root other than game, a parent segment, two names that differ only in case,
	/// and the second executable at the wrong path.
	/// </summary>
	[Theory]
	[InlineData("other/StarfallHunters.exe")]
	[InlineData("game/../StarfallHunters.exe")]
	[InlineData("game/StarfallHunters.exe","game/StarfallSiege/Binaries/Win64/StarfallSiege.exe","game/a.txt","game/A.txt")]
	[InlineData("game/StarfallHunters.exe","game/Binaries/StarfallSiege.exe")]
	public void Extract_refuses_unsafe_or_incomplete_archives(params string[] entries)=>Assert.Throws<InvalidDataException>(()=>Extract(Host.Zip(entries)));
	[Fact]public void Extract_refuses_links()
	{
		// Extract must report both attribute values as links.
		foreach(var attributes in new[]{unchecked((int)0xA1FF0000),0x400})
		{
			// The valid default package is copied into a growable stream and an empty entry with
			// the given attributes is added.
			using var ms=new MemoryStream();var package=Host.Zip();ms.Write(package,0,package.Length);using(var zip=new ZipArchive(ms,ZipArchiveMode.Update,true))zip.CreateEntry("game/link").ExternalAttributes=attributes;
			Assert.Equal("Archive contains a link.",Assert.Throws<InvalidDataException>(()=>Extract(ms.ToArray())).Message);
		}
	}
	void Extract(byte[] package)
	{
		var zip=Path.Combine(root,"test.zip");File.WriteAllBytes(zip,package);
		// The release is published for this same package, so its size and hash describe the
		// archive being extracted.
		Updater.Extract(zip,Path.Combine(root,"out"),host.Publish(1,"1.0.0",package),default);
	}
}
