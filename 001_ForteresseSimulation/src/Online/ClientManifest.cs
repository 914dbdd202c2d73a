/*
 * Defines the published file list a client updates from, and the handshake rules around it. A
 * manifest names one platform and lists each file with its size, lowercase SHA-256 and executable
 * flag. ClientRelease parses the platform/version header and validates both parts. It also decides
 * which manifest paths may be written under the install directory. It hashes streams in the same
 * lowercase form the manifest uses, so hashes compare as plain strings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Forteresse.Simulation.Online;

/// <summary>What the server has to tell the world about the client build it publishes, for one platform.</summary>
public sealed class ClientManifest
{
    /// <summary>Identifies the build: the installed client either matches it or must be updated.</summary>
    public string Version { get; set; } = "";

    /// <summary>When the files were published.</summary>
    public DateTimeOffset PublishedAt { get; set; }

    /// <summary>The platform build this manifest describes.</summary>
    public string Platform { get; set; } = "";

    /// <summary>
    /// Every file of the game, with its size and SHA-256 — a file whose size or hash does not match is
    /// downloaded again.
    /// </summary>
    public List<ClientFile> Files { get; set; } = [];
}

/// <summary>One file of the published client build.</summary>
public sealed class ClientFile
{
    /// <summary>Path relative to the published build, with <c>/</c> separators.</summary>
    public string Path { get; set; } = "";

    /// <summary>File size in bytes.</summary>
    public long Size { get; set; }

    /// <summary>Lowercase hexadecimal SHA-256 of the content.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>Restored with its executable bit on platforms that have one.</summary>
    public bool Executable { get; set; }
}

/// <summary>The client platform/version handshake.</summary>
public static class ClientRelease
{
    /// <summary>The header carrying the client's platform and version.</summary>
    public const string Header = "X-Forteresse-Client";

    /// <summary>The client-owned folder, under the install directory, where files are staged and older ones kept.</summary>
    public const string WorkDirectory = ".mise-a-jour";

    /// <summary>The platform builds the server distributes, in the order the manifests list them.</summary>
    public static readonly IReadOnlyList<string> Platforms = ["windows", "linux"];

    /// <summary>
    /// A version is 1 to 64 characters: a letter or digit first, then letters, digits, dots,
    /// underscores, plus signs or hyphens.
    /// </summary>
    private static readonly Regex VersionPattern = new("^[A-Za-z0-9][A-Za-z0-9._+-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>Whether <paramref name="platform"/> is one of <see cref="Platforms"/>.</summary>
    public static bool IsPlatform(string? platform) => platform is not null && Platforms.Contains(platform);

    /// <summary>Whether <paramref name="version"/> is a client build identifier.</summary>
    public static bool IsVersion(string? version) => version is not null && VersionPattern.IsMatch(version);

    /// <summary><paramref name="platform"/>/<paramref name="version"/>, the form the header and the client use.</summary>
    public static string Format(string platform, string version) => $"{platform}/{version}";

    /// <summary>Splits a <see cref="Header"/> value into its platform and version.</summary>
    public static bool TryParse(string? header, out string platform, out string version)
    {
        // Both outputs are set before any return, so they are empty strings after the early
        // failure.
        platform = version = "";
        // A null header gives -1, and so does a value with no slash. A slash at index 0 leaves no
        // platform, so "/x" is refused too.
        var separator = header?.IndexOf('/') ?? -1;
        if (separator <= 0)
        {
            return false;
        }

        platform = header![..separator];
        // Everything after the first slash becomes the version, so a second slash ends up in it
        // and fails the version pattern.
        version = header[(separator + 1)..];
        // The split parts stay in the outputs even when this returns false.
        return IsPlatform(platform) && IsVersion(version);
    }

    /// <summary>
    /// Whether a manifest path is safe to apply: relative, no empty, parent or current directory, no drive or
    /// reserved character — the client writes these paths under its own install directory.
    /// </summary>
    public static bool IsSafePath(string? path)
    {
        // Backslashes and colons are refused outright, so no Windows separator or drive letter can
        // get past the '/' split below.
        if (string.IsNullOrEmpty(path) || path.Length > 260 || path.Contains('\\') || path.Contains(':') || path.Contains('\0'))
        {
            return false;
        }

        var segments = path.Split('/');
        // A leading, trailing or doubled slash yields an empty segment and is refused, which rules
        // out absolute paths. "a/../b" fails on its ".." segment. The first segment may never be
        // the work directory in any letter case, which keeps manifest files out of the staging and
        // backup area.
        return segments.All(s => s.Length > 0 && s != "." && s != ".." && s.Trim() == s && !s.EndsWith('.'))
            && !segments[0].Equals(WorkDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Lowercase hexadecimal SHA-256 of <paramref name="stream"/>, read to the end.</summary>
    public static string Sha256Hex(Stream stream) => Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
}
