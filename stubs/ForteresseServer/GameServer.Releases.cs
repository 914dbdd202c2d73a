/*
 * Stand-in for the game server: the published client builds. Each platform's build lives in the
 * client folder as a subfolder of files beside its manifest (<platform>.json), both written by a
 * publication under the publication key and read again at the next start. The manifest and file
 * routes serve them to ClientUpdater; the status route compares a client's version with them.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forteresse.Simulation.Online;

namespace Forteresse.Server;

public sealed partial class GameServer
{
    private readonly string _clientDir;
    private readonly string? _publicationKey;
    private readonly Dictionary<string, ClientManifest> _manifests = [];

    private string ManifestPath(string platform) => Path.Combine(_clientDir, platform + ".json");
    private string BuildDir(string platform) => Path.Combine(_clientDir, platform);

    private void LoadManifests()
    {
        foreach (var platform in ClientRelease.Platforms.Where(p => File.Exists(ManifestPath(p))))
            _manifests[platform] = JsonSerializer.Deserialize<ClientManifest>(File.ReadAllText(ManifestPath(platform)), OnlineJson.Options)!;
    }

    /// <summary>
    /// Un client sans version est un build de développement, et une plateforme sans client publié
    /// n'a rien vers quoi se mettre à jour : les deux entrent. Sinon, la version doit être la publiée.
    /// </summary>
    private bool Compatible(string? header) =>
        header is null || ClientRelease.TryParse(header, out var platform, out var version)
            && (!_manifests.TryGetValue(platform, out var manifest) || manifest.Version == version);

    private ClientManifest ManifestOf(string platform) =>
        _manifests.TryGetValue(platform, out var manifest) ? manifest
            : throw Refused(HttpStatusCode.NotFound, "Aucun client publié pour cette plateforme.");

    /// <summary>Envoie un fichier du build publié, s'il figure au manifeste.</summary>
    private void SendFile(HttpListenerResponse response, string platform, string path)
    {
        string? folder;
        lock (_lock) folder = ManifestOf(platform).Files.Any(f => f.Path == path) ? BuildDir(platform) : null;
        if (folder is null || !ClientRelease.IsSafePath(path))
            throw Refused(HttpStatusCode.NotFound, $"Fichier inconnu du client publié : {path}.");
        using var file = File.OpenRead(Path.Combine(folder, Path.Combine(path.Split('/'))));
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = file.Length;
        file.CopyTo(response.OutputStream);
    }

    /// <summary>Remplace le build d'une plateforme par les fichiers d'une archive .tar.gz et renvoie son nouveau manifeste.</summary>
    private ClientManifest PublishClient(HttpListenerRequest request, string platform)
    {
        var header = request.Headers["Authorization"] ?? "";
        var key = Encoding.UTF8.GetBytes(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "");
        if (string.IsNullOrEmpty(_publicationKey) || !CryptographicOperations.FixedTimeEquals(key, Encoding.UTF8.GetBytes(_publicationKey)))
            throw Refused(HttpStatusCode.Forbidden, "Clé de publication refusée.");
        var version = request.QueryString["version"];
        if (!ClientRelease.IsPlatform(platform) || !ClientRelease.IsVersion(version))
            throw Refused(HttpStatusCode.BadRequest, "Plateforme ou version du client invalide.");

        var staging = Path.Combine(_clientDir, $".{platform}-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(staging);
            try
            {
                using var archive = new GZipStream(request.InputStream, CompressionMode.Decompress);
                TarFile.ExtractToDirectory(archive, staging, overwriteFiles: true);
            }
            catch (Exception e) when (e is IOException or InvalidDataException)
            {
                throw Refused(HttpStatusCode.BadRequest, "Archive du client illisible : " + e.Message);
            }
            var files = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(full => Describe(staging, full)).OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
            var refused = files.Where(f => !ClientRelease.IsSafePath(f.Path)).Select(f => f.Path).ToList();
            if (files.Count == 0 || refused.Count > 0)
                throw Refused(HttpStatusCode.BadRequest, "Archive du client vide ou chemins refusés.", refused);

            var manifest = new ClientManifest { Version = version!, PublishedAt = DateTimeOffset.UtcNow, Platform = platform, Files = files };
            if (Directory.Exists(BuildDir(platform))) Directory.Delete(BuildDir(platform), recursive: true);
            Directory.Move(staging, BuildDir(platform));
            File.WriteAllText(ManifestPath(platform), JsonSerializer.Serialize(manifest, OnlineJson.Options));
            return _manifests[platform] = manifest;
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    private static ClientFile Describe(string root, string full)
    {
        using var stream = File.OpenRead(full);
        return new ClientFile
        {
            Path = Path.GetRelativePath(root, full).Replace(Path.DirectorySeparatorChar, '/'),
            Size = stream.Length,
            Sha256 = ClientRelease.Sha256Hex(stream),
            Executable = !OperatingSystem.IsWindows() && File.GetUnixFileMode(full).HasFlag(UnixFileMode.UserExecute),
        };
    }
}
