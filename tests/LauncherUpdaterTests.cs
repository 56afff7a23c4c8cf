/*
 * Exercises LauncherUpdater against an in-process Host. Each test gets a fresh temp root and Host,
 * publishes installers and signed manifests through Publish, and then checks or downloads. Dispose
 * removes the whole root recursively.
 */
namespace Hunters.Tests;
public sealed class LauncherUpdaterTests:IDisposable
{
	/// <summary>
	/// The GUID in "N" format gives each test instance its own directory, so tests never share
	/// files.
	/// </summary>
	readonly string root=Path.Combine(Path.GetTempPath(),"hunters-"+Guid.NewGuid().ToString("N"));readonly Host host=new();readonly LauncherUpdater updater;
	public LauncherUpdaterTests()=>updater=new LauncherUpdater(root,host);
	public void Dispose(){updater.Dispose();Directory.Delete(root,true);}
	/// <summary>
	/// Publishes a launcher installer and its signed manifest at the launcher feed.
	/// </summary>
	LauncherRelease Publish(string version,long sequence,string? url=null)
	{
		// The installer's text includes the version, so a downloaded file can be matched by
		// content.
		var installer=System.Text.Encoding.UTF8.GetBytes("installer "+version);
		var r=new LauncherRelease(1,"launcher",sequence,version,url??$"{Trust.Origin}/launcher/releases/StarfallHuntersSetup-{version}.exe",installer.Length,Host.Hash(installer),DateTimeOffset.UtcNow.AddDays(30),"notes");
		// The installer is stored under the URL's own path, so an overriding URL is served where
		// it points.
		host.Files[new Uri(r.Url).AbsolutePath]=installer;host.Serve("/launcher/stable.json",r);return r;
	}
	/// <summary>
	/// Checks as LauncherForm does, from launcher 1.0.6, sequence 106.
	/// </summary>
	Task<LauncherRelease?> Check()=>updater.Check(host.Key,"1.0.6",106,default);
	[Fact]public async Task Check_offers_a_newer_signed_launcher()=>Assert.Equal(Publish("1.0.7",107),await Check());
	[Fact]public async Task Download_keeps_an_installer_that_passes_VerifyInstaller()
	{
		var r=Publish("1.0.7",107);var install=await updater.Download(r,new Reporter(_=>{}),default);
		// The name is setup-{sequence}-{first 16 hash characters}.exe, so for sequence 107 it
		// starts with "setup-107-".
		Assert.Equal(Path.Combine(root,"launcher-update",$"setup-107-{r.Sha256.Substring(0,16)}.exe"),install.Path);Assert.Equal("installer 1.0.7",File.ReadAllText(install.Path));
		// After a successful download highest.txt holds the accepted sequence, 107.
		LauncherUpdater.VerifyInstaller(install);Assert.Equal("107",File.ReadAllText(Path.Combine(root,"launcher-update","highest.txt")));
	}
	[Fact]public async Task Check_offers_no_equal_or_older_version_and_refuses_a_reused_sequence_or_a_wrong_url()
	{
		Publish("1.0.6",107);Assert.Null(await Check());
		Publish("1.0.5",108);Assert.Null(await Check());
		// A newer version still fails when it reuses sequence 106, the sequence the check runs
		// from.
		Publish("1.0.7",106);Assert.Equal("Launcher update sequence was reused.",(await Assert.ThrowsAsync<InvalidDataException>(Check)).Message);
		// A URL that names 1.0.8 is refused for a 1.0.7 release, even though an installer is
		// served there.
		Publish("1.0.7",107,$"{Trust.Origin}/launcher/releases/StarfallHuntersSetup-1.0.8.exe");Assert.Equal("Launcher installer URL is invalid.",(await Assert.ThrowsAsync<InvalidDataException>(Check)).Message);
	}
	[Fact]public async Task Download_refuses_a_wrong_size_or_hash_and_VerifyInstaller_a_changed_file()
	{
		// Complementing every byte keeps the length, so only the hash check can catch it. The
		// other bad input adds one byte to change the size.
		var r=Publish("1.0.7",107);var path=new Uri(r.Url).AbsolutePath;var installer=host.Files[path];var flipped=installer.Select(b=>(byte)~b).ToArray();
		foreach(var bad in new[]{installer.Concat(new byte[1]).ToArray(),flipped})
		{host.Files[path]=bad;await Assert.ThrowsAsync<InvalidDataException>(()=>updater.Download(r,new Reporter(_=>{}),default));}
		// Failed downloads leave the launcher-update folder empty and nothing else under root.
		Assert.Equal(new[]{Path.Combine(root,"launcher-update")},Directory.GetFileSystemEntries(root));Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root,"launcher-update")));
		// Overwriting the file after a good download shows that VerifyInstaller hashes the file
		// again.
		host.Files[path]=installer;var install=await updater.Download(r,new Reporter(_=>{}),default);File.WriteAllBytes(install.Path,flipped);
		Assert.Throws<InvalidDataException>(()=>LauncherUpdater.VerifyInstaller(install));
	}
}
