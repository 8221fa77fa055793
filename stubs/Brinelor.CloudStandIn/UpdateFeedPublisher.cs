// STAND-IN: not the product's publishing service. It publishes the update feed the update
// manager's SoftwareUpdateService reads, in the service's file layout under software/v1/:
//   trust/trusted-root.json, keyring.json(.sig), publishers.json(.sig)  signed with the root key,
//   channels/<channel>/feed.json(.sig)                                  signed with the feed key,
//   packages/<channel>/<component>/<sequence>-<version>.ppkg            manifests signed likewise,
// built from the component folders components/<channel>/<component>/<sequence>-<version>/.
// Keys (P-256) are made on first start and kept under keys/. A feed is re-issued, with the next
// feed sequence, only when its components change, since a client refuses a changed feed under a
// sequence it has seen. The same folder serves as an --offline-root package.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.CloudStandIn;

public sealed class UpdateFeedPublisher(string dataDirectory, IReadOnlyList<string> channels, string minimumManagerVersion)
{
    private const string RootKeyId = "stand-in-root";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _software = Path.Combine(dataDirectory, "software", "v1");

    public IEnumerable<string> Publish(DateTimeOffset now)
    {
        using var root = LoadOrCreateKey("root");
        using var feedKey = LoadOrCreateKey("feed");
        var trust = Path.Combine(_software, "trust");
        Directory.CreateDirectory(trust);
        File.WriteAllBytes(Path.Combine(trust, "trusted-root.json"), JsonSerializer.SerializeToUtf8Bytes(
            new TrustedRoot(1, RootKeyId, "ECDSA_P256_SHA256", Convert.ToBase64String(root.ExportSubjectPublicKeyInfo())), Json));
        var feedSigner = new TrustedSigningKey("stand-in-feed", "ECDSA_P256_SHA256",
            Convert.ToBase64String(feedKey.ExportSubjectPublicKeyInfo()), now.AddDays(-1), now.AddYears(1), ["feed", "package"]);
        var keyring = Read<TrustedKeyring>(Path.Combine(trust, "keyring.json"));
        if (keyring is null || keyring.ExpiresAtUtc < now.AddDays(30)
            || keyring.Keys.All(key => key.SubjectPublicKeyInfoBase64 != feedSigner.SubjectPublicKeyInfoBase64))
        {
            Sign(root, Path.Combine(trust, "keyring"), new TrustedKeyring(1, (keyring?.KeyringSequence ?? 0) + 1, RootKeyId,
                HashOf(Path.Combine(trust, "keyring.json")), now, now.AddYears(1), [feedSigner], []));
            yield return "update feed: keyring issued";
        }
        var publishers = Read<TrustedPublishers>(Path.Combine(trust, "publishers.json"));
        if (publishers is null || publishers.ExpiresAtUtc < now.AddDays(30))
        {
            Sign(root, Path.Combine(trust, "publishers"), new TrustedPublishers(1, (publishers?.PublisherSequence ?? 0) + 1, RootKeyId,
                HashOf(Path.Combine(trust, "publishers.json")), now, now.AddYears(1), [], []));
            yield return "update feed: publisher list issued";
        }
        foreach (var channel in channels)
        {
            yield return PublishChannel(channel, feedKey, now);
        }
    }

    private string PublishChannel(string channel, ECDsa feedKey, DateTimeOffset now)
    {
        var source = Path.Combine(dataDirectory, "components", channel);
        var components = new List<SoftwareComponentRelease>();
        foreach (var componentId in UpdateComponentIds.Required.Order(StringComparer.Ordinal))
        {
            // The newest release of a component is the folder with the highest "<sequence>-<version>".
            var newest = (Directory.Exists(Path.Combine(source, componentId))
                    ? Directory.GetDirectories(Path.Combine(source, componentId)) : [])
                .Select(folder => (Folder: folder, Parts: Path.GetFileName(folder).Split('-', 2)))
                .Where(item => item.Parts.Length == 2 && long.TryParse(item.Parts[0], out var sequence) && sequence > 0)
                .OrderByDescending(item => long.Parse(item.Parts[0])).FirstOrDefault();
            if (newest.Folder is not null)
            {
                components.Add(Package(channel, componentId, long.Parse(newest.Parts[0]), newest.Parts[1], newest.Folder, feedKey));
            }
        }
        var missing = UpdateComponentIds.Required.Except(components.Select(item => item.ComponentId)).ToArray();
        if (missing.Length > 0)
        {
            return $"update feed: channel {channel} not published, no component folder for {string.Join(", ", missing)} under {source}";
        }
        var feedPath = Path.Combine(_software, "channels", channel, "feed");
        var published = Read<SoftwareFeed>(feedPath + ".json");
        if (published is not null && JsonSerializer.Serialize(published.Components, Json) == JsonSerializer.Serialize(components, Json))
        {
            return $"update feed: channel {channel} unchanged at feed sequence {published.FeedSequence}";
        }
        var feed = new SoftwareFeed(1, channel, "windows", "x64", (published?.FeedSequence ?? 0) + 1,
            components.Max(item => item.ReleaseSequence), RootKeyId, now, minimumManagerVersion, components);
        Sign(feedKey, feedPath, feed);
        return $"update feed: channel {channel} published at feed sequence {feed.FeedSequence}";
    }

    /// <summary>Zips a component folder with its signed manifest, once per release.</summary>
    private SoftwareComponentRelease Package(string channel, string componentId, long sequence, string version, string folder, ECDsa feedKey)
    {
        var relative = $"software/v1/packages/{channel}/{componentId}/{sequence}-{version}.ppkg";
        var package = Path.Combine(dataDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(package))
        {
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => (File: file, Entry: Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/')))
                .ToArray();
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new PackageManifest(1, componentId, version, sequence, "windows", "x64",
                files.Sum(item => new FileInfo(item.File).Length), files.Length,
                files.Select(item => new PackageFile(item.Entry, new FileInfo(item.File).Length,
                    Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(item.File))))).ToArray(),
                new ComponentCompatibility()), Json);
            Directory.CreateDirectory(Path.GetDirectoryName(package)!);
            using (var archive = ZipFile.Open(package + ".tmp", ZipArchiveMode.Create))
            {
                foreach (var (file, entry) in files)
                {
                    archive.CreateEntryFromFile(file, entry);
                }
                using (var stream = archive.CreateEntry("package-manifest.json").Open())
                {
                    stream.Write(manifest);
                }
                using (var stream = archive.CreateEntry("package-manifest.sig").Open())
                {
                    stream.Write(feedKey.SignData(manifest, HashAlgorithmName.SHA256));
                }
            }
            File.Move(package + ".tmp", package, overwrite: true);
        }
        return new SoftwareComponentRelease(componentId, version, sequence, relative, new FileInfo(package).Length,
            HashOf(package), Mandatory: false, new ComponentCompatibility());
    }

    private ECDsa LoadOrCreateKey(string name)
    {
        var path = Path.Combine(dataDirectory, "keys", name + ".pkcs8");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path))
        {
            key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
            return key;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, key.ExportPkcs8PrivateKey());
        return key;
    }

    /// <summary>Writes the document and its P-256/SHA-256 signature (IEEE P1363) over the exact bytes.</summary>
    private static void Sign<T>(ECDsa key, string pathWithoutExtension, T document)
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(document, Json);
        Directory.CreateDirectory(Path.GetDirectoryName(pathWithoutExtension)!);
        File.WriteAllBytes(pathWithoutExtension + ".sig", key.SignData(raw, HashAlgorithmName.SHA256));
        File.WriteAllBytes(pathWithoutExtension + ".json", raw);
    }

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) : null;

    private static string HashOf(string path) =>
        File.Exists(path) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) : string.Empty;
}
