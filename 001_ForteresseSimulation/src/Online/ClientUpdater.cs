/*
 * Updates the installed client from a manifest in three phases. Outdated compares each listed file
 * with the installed one, by size and then by hash. UpdateAsync refuses the manifest unless its
 * platform and every path pass ClientRelease. It then downloads each outdated file into a staging
 * folder under the work directory and verifies it. Only after that does it call Apply, which moves
 * each old file into a backup folder and the staged one into place, undoing its moves on failure.
 * CleanUp empties the work directory on a later start, and Local turns every manifest path into a
 * full path, throwing if it would leave its root.
 */
using System.IO;

namespace Forteresse.Simulation.Online;

/// <summary>Progress of an update, in bytes over the files being replaced.</summary>
public readonly record struct ClientUpdateProgress(long Done, long Total, int Files);

/// <summary>
/// Brings the game files the client was started from up to a published build, from its own process. The files it
/// replaces are kept under the work directory — <see cref="CleanUp"/>, run at the next start, removes what the
/// replacement left behind.
/// </summary>
/// <remarks>
/// Downloaded files are staged whole in a <c>.mise-a-jour</c> directory under the install directory — the same
/// volume, so every move below is atomic. That directory is reserved for the client's own use, so a server that
/// published a folder of that name could not have its manifest applied.
/// </remarks>
public sealed class ClientUpdater
{
    private readonly ServerApi _api;
    private readonly string _installDir;

    /// <summary>
    /// <paramref name="installDir"/> is the directory the client runs from; <paramref name="api"/> downloads the
    /// files.
    /// </summary>
    public ClientUpdater(ServerApi api, string installDir)
    {
        _api = api;
        // Made absolute once, so Local's prefix check compares against a normalized root.
        _installDir = Path.GetFullPath(installDir);
    }

    private string WorkDir => Path.Combine(_installDir, ClientRelease.WorkDirectory);

    /// <summary>The files of <paramref name="manifest"/> that differ from the installed ones and will be downloaded.</summary>
    public IReadOnlyList<ClientFile> Outdated(ClientManifest manifest)
    {
        List<ClientFile> outdated = [];
        foreach (var file in manifest.Files)
        {
            // Local throws InvalidDataException for a path IsSafePath refuses, so Outdated called
            // directly with such a manifest throws as well.
            var local = Local(_installDir, file.Path);
            var info = new FileInfo(local);
            // A missing file or a size mismatch decides without reading anything. Only files of
            // the same size are hashed in full.
            if (!info.Exists || info.Length != file.Size)
            {
                outdated.Add(file);
                continue;
            }

            using var stream = info.OpenRead();
            if (ClientRelease.Sha256Hex(stream) != file.Sha256)
            {
                outdated.Add(file);
            }
        }

        return outdated;
    }

    /// <summary>
    /// Downloads every file whose size or hash differs from those of <paramref name="manifest"/>, checks each one,
    /// then swaps it in. Nothing is touched on the way down: the swap is the last thing that happens, so a failed
    /// or interrupted download leaves the installed game exactly as it was.
    /// </summary>
    /// <returns>The number of files brought up to date (0 if none were out of date).</returns>
    /// <exception cref="InvalidDataException">The manifest refers to a path or platform the client refuses.</exception>
    public async Task<int> UpdateAsync(ClientManifest manifest, IProgress<ClientUpdateProgress>? progress = null, CancellationToken ct = default)
    {
        // The whole manifest is checked before any file is read or written, so a single refused
        // path stops the update outright.
        if (!ClientRelease.IsPlatform(manifest.Platform) || manifest.Files.Any(f => !ClientRelease.IsSafePath(f.Path)))
        {
            throw new InvalidDataException("Manifeste de mise à jour invalide (plateforme ou chemin refusé).");
        }

        var outdated = Outdated(manifest);
        if (outdated.Count == 0)
        {
            return 0;
        }

        // A staging folder left by an interrupted earlier run is deleted, so its files are not
        // mixed with this download.
        var staging = Path.Combine(WorkDir, "nouveau");
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        // Progress covers the outdated files only: two files of 100 and 300 bytes give a total of
        // 400.
        var total = outdated.Sum(f => f.Size);
        var done = 0L;
        progress?.Report(new ClientUpdateProgress(0, total, outdated.Count));

        foreach (var file in outdated)
        {
            var target = Local(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // before is the byte count at the start of this file. Each callback sets done to
            // before plus read, so read is taken as the bytes of this file received so far.
            var before = done;
            // FileMode.Create truncates any earlier copy. The block disposes the stream, so every
            // byte is on disk before the check reopens the file.
            await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                await _api.DownloadClientFileAsync(manifest.Platform, file.Path, output,
                    read => progress?.Report(new ClientUpdateProgress(done = before + read, total, outdated.Count)), ct)
                    .ConfigureAwait(false);
            }

            // the manifest vouches for the bytes, the download is only accepted if it checks out
            await using (var check = File.OpenRead(target))
            {
                // A mismatch throws while the installed files are still untouched. The staged
                // files stay until the next update deletes the staging folder or CleanUp runs.
                if (check.Length != file.Size || ClientRelease.Sha256Hex(check) != file.Sha256)
                {
                    throw new InvalidDataException($"Fichier téléchargé corrompu ou modifié entre-temps : {file.Path}.");
                }
            }

            // The execute bits are added to the staged copy before it is moved into place, and its
            // other permission bits are kept.
            if (file.Executable && !OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(target, File.GetUnixFileMode(target)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }

            // done is reset to the exact manifest size, whatever the callbacks reported. After the
            // 100-byte file, done is 100.
            done = before + file.Size;
        }

        // Reached only when every outdated file is staged and verified.
        Apply(outdated, staging);
        return outdated.Count;
    }

    /// <summary>
    /// Moves the staged files into place, keeping what they replace under the work directory until the next
    /// start. If a move fails, the files already moved are put back.
    /// </summary>
    private void Apply(IReadOnlyList<ClientFile> files, string staging)
    {
        // Each update gets its own backup folder, named by UTC time to the millisecond, so the
        // backups of successive updates do not collide.
        var backup = Path.Combine(WorkDir, "ancien-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        // Each entry pairs the installed path with where its old file went, or with null when
        // there was no old file to move aside.
        List<(string Into, string? Backup)> moved = [];
        try
        {
            foreach (var file in files)
            {
                var target = Local(_installDir, file.Path);
                string? previous = null;
                if (File.Exists(target))
                {
                    previous = Local(backup, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                    File.Move(target, previous);
                }

                // Recorded before the staged file is moved, so a failure of that move still puts
                // the old file back.
                moved.Add((target, previous));
                // Creates folders that the new build adds.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Local(staging, file.Path), target);
            }
        }
        catch
        {
            // putting the moved files back is best effort: this is the path taken precisely when the disk said
            // no — there is nothing better to do with another failure here
            for (var i = moved.Count - 1; i >= 0; i--)
            {
                // Moves are undone in reverse order.
                var (into, previous) = moved[i];
                try
                {
                    // With a backup, the old file is moved back over whatever is at the path now.
                    // With none, the newly placed file is deleted, since nothing existed there
                    // before.
                    if (previous is not null && File.Exists(previous))
                    {
                        File.Move(previous, into, overwrite: true);
                    }
                    else if (previous is null && File.Exists(into))
                    {
                        File.Delete(into);
                    }
                }
                catch (Exception)
                {
                    // one file that will not go back does not mean the others should not
                }
            }

            // The original exception is rethrown after the rollback attempt.
            throw;
        }

        // Staging is deleted only on success. The backup folder stays until CleanUp runs at the
        // next start.
        Directory.Delete(staging, recursive: true);
    }

    /// <summary>
    /// Removes everything a previous update left behind. Whatever still refuses to go is kept for the next start.
    /// </summary>
    public static void CleanUp(string installDir)
    {
        // Static and given the directory, so it can run before any ClientUpdater exists.
        var root = Path.Combine(Path.GetFullPath(installDir), ClientRelease.WorkDirectory);
        if (!Directory.Exists(root))
        {
            return;
        }

        // Each entry is removed on its own, so one locked file does not keep the others.
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // still busy; the next start will retry
            }
        }

        try
        {
            // This delete is not recursive, so it succeeds only when every entry above was
            // removed.
            Directory.Delete(root);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // not empty: some removals above were refused
        }
    }

    /// <summary>The full path of <paramref name="path"/> under <paramref name="root"/>, refused if it leaves it.</summary>
    private static string Local(string root, string path)
    {
        // Checked again here because Outdated and Apply also reach this method with manifest
        // paths.
        if (!ClientRelease.IsSafePath(path))
        {
            throw new InvalidDataException($"Chemin refusé : {path}");
        }

        // Manifest segments are rejoined with the platform separator and resolved to a full path.
        var full = Path.GetFullPath(Path.Combine(root, Path.Combine(path.Split('/'))));
        // The root gets a trailing separator before the prefix test. With root /opt/game, a path
        // resolving to /opt/gamex/a is refused instead of matching, and the root itself is refused
        // too.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Chemin refusé : {path}");
        }

        return full;
    }
}
