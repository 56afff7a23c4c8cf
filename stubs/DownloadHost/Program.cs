// Stand-in for the download host downloads.starfall-launcher.example, which can't be had here. It does the
// publisher's work: packs a game folder under one ArchiveRoot segment, signs the game and launcher manifests
// with the keys in stubs/keys, and serves them with the package and installer over HTTPS on 127.0.0.1:443.
// Run stubs/setup.sh first. Arguments:
//   --game FOLDER --version 1.0.0 --sequence 1 [--notes TEXT]
//   [--launcher INSTALLER.exe --launcher-version 1.0.7 --launcher-sequence 107] [--key recovery]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Hunters;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
const string Host = "downloads.starfall-launcher.example";
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen =>
    listen.UseHttps(X509Certificate2.CreateFromPemFile(
        config["cert"] ?? $"/usr/local/share/ca-certificates/{Host}.crt",
        config["cert-key"] ?? $"/etc/ssl/private/{Host}.key"))));
var app = builder.Build();
using var signer = ECDsa.Create();
signer.ImportFromPem(File.ReadAllText(
    Path.Combine(AppContext.BaseDirectory, "keys", (config["key"] ?? "release") + ".pem")));
var expires = DateTimeOffset.UtcNow.AddDays(30);

string Required(string name) => config[name] ?? throw new ArgumentException($"--{name} is required.");
string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
// The signature covers the serialised payload bytes, which the envelope carries in base64.
string Envelope(object payload)
{
    var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
    return JsonSerializer.Serialize(new Envelope(
        Convert.ToBase64String(bytes),
        Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256))));
}
void Serve(string url, string feed, object release, byte[] file)
{
    var manifest = Envelope(release);
    app.MapGet(feed, () => Results.Text(manifest, "application/json"));
    app.MapGet(new Uri(url).AbsolutePath, () => Results.Bytes(file, "application/octet-stream"));
    Console.WriteLine($"Serving {feed}: {JsonSerializer.Serialize(release)}");
}

var game = Path.GetFullPath(Required("game"));
var version = Required("version");
using (var package = new MemoryStream())
{
    using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
    {
        foreach (var file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
        {
            zip.CreateEntryFromFile(file, "StarfallHunters/" + Path.GetRelativePath(game, file).Replace('\\', '/'));
        }
    }
    var bytes = package.ToArray();
    var url = $"{Trust.Origin}/releases/StarfallHunters-{version}.zip";
    Serve(url, new Uri(Trust.Feed).AbsolutePath, new Release(1, long.Parse(Required("sequence")), version, url,
        bytes.Length, Hash(bytes), "StarfallHunters", "StarfallHunters.exe", expires,
        config["notes"] ?? $"Starfall Hunters {version}"), bytes);
}
if (config["launcher"] is { } installer)
{
    var bytes = File.ReadAllBytes(installer);
    var launcherVersion = Required("launcher-version");
    var url = $"{Trust.Origin}/launcher/releases/StarfallHuntersSetup-{launcherVersion}.exe";
    Serve(url, new Uri(LauncherUpdater.Feed).AbsolutePath, new LauncherRelease(1, "launcher",
        long.Parse(Required("launcher-sequence")), launcherVersion, url, bytes.Length, Hash(bytes), expires, $"Launcher {launcherVersion}"), bytes);
}
app.Run();
