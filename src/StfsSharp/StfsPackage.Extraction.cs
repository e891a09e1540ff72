/*
 * Writes every package entry under an output directory, in table order, so each directory is
 * handled before its children. Each archive path maps to a relative output path: the parent's
 * already-mapped path plus a leaf name from EntryNames under the given policy. Names it cannot
 * resolve are skipped with a warning, and a skipped directory takes its whole subtree with it.
 * Every target is checked to stay under the output root before anything is created, and file bytes
 * are streamed through CopyTo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using StfsSharp.Internal;
using StfsSharp.Models;

namespace StfsSharp;

public sealed partial class StfsPackage
{
    /// <summary>
    /// Parent of a slash-separated archive path: "a/b/c" gives "a/b", and a top-level name with no
    /// slash gives the empty string, which ExtractTo uses as the root key.
    /// </summary>
    private static string GetParentPath(string path)
    {
        var separator = path.LastIndexOf('/');
        return separator < 0 ? string.Empty : path[..separator];
    }

    /// <summary>
    /// Convenience overload that uses ExtractNamePolicy.Reject and discards warnings.
    /// </summary>
    public int ExtractTo(
        string outputDirectory,
        bool skipExisting = false,
        IProgress<StfsProgress>? progress = null,
        CancellationToken ct = default)
    {
        return ExtractTo(outputDirectory, ExtractNamePolicy.Reject, skipExisting, progress, warning: null, ct);
    }

    /// <summary>
    /// Returns the number of files actually written; directories, skipped unsafe entries and files
    /// left in place by skipExisting are not counted.
    /// </summary>
    public int ExtractTo(
        string outputDirectory,
        ExtractNamePolicy namePolicy,
        bool skipExisting = false,
        IProgress<StfsProgress>? progress = null,
        Action<string>? warning = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputDirectory);
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(outputDirectory);
        var outputRoot = Path.GetFullPath(outputDirectory);
        // Maps archive path to output path, compared case-insensitively; the empty-string seed
        // lets top-level entries find the root as their parent.
        var keptPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [string.Empty] = string.Empty,
        };
        // Per-parent set of emitted names, created empty on first use and handed to EntryNames
        // with each sibling.
        var siblingNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Archive paths of skipped directories; any entry whose parent is here is skipped too, and
        // a directory among them is added, so the skip reaches every depth.
        var unsafeSubtrees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var filesWritten = 0;

        foreach (var entry in _entries)
        {
            ct.ThrowIfCancellationRequested();
            var parentPath = GetParentPath(entry.Path);
            if (unsafeSubtrees.Contains(parentPath))
            {
                if (entry.IsDirectory)
                {
                    unsafeSubtrees.Add(entry.Path);
                }

                continue;
            }

            // Parents precede children in _entries, and every kept entry is recorded below, so
            // this throws only when that ordering does not hold.
            if (!keptPaths.TryGetValue(parentPath, out var parentOutputPath))
            {
                throw new InvalidDataException($"STFS entry '{entry.Path}' has no resolved parent directory.");
            }

            if (!siblingNames.TryGetValue(parentPath, out var emittedNames))
            {
                emittedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                siblingNames[parentPath] = emittedNames;
            }

            string leafName;
            bool renamed;
            bool nameResolved;
            try
            {
                nameResolved = EntryNames.TryResolveExtractionName(entry.Name, namePolicy, emittedNames, out leafName, out renamed);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException(exception.Message, exception);
            }

            if (!nameResolved)
            {
                if (entry.IsDirectory)
                {
                    unsafeSubtrees.Add(entry.Path);
                }

                warning?.Invoke($"warning: skipped unsafe STFS entry '{entry.Path}'\n");
                continue;
            }

            // Top-level entries get the bare leaf, and deeper ones join with '/', which is swapped
            // for the platform separator when building the target.
            var outputPath = parentOutputPath.Length == 0
                ? leafName
                : $"{parentOutputPath}/{leafName}";
            if (renamed)
            {
                warning?.Invoke($"warning: renamed unsafe STFS entry '{entry.Path}' to '{outputPath}'\n");
            }

            // Recorded before the containment check; if that check fails, the whole extraction
            // throws anyway.
            keptPaths[entry.Path] = outputPath;
            var target = Path.GetFullPath(Path.Combine(
                outputRoot,
                outputPath.Replace('/', Path.DirectorySeparatorChar)));
            // With root /out, an output path that resolves to /x gives relative "../x" and throws;
            // a target on another root comes back rooted and throws too.
            var relative = Path.GetRelativePath(outputRoot, target);
            if (Path.IsPathRooted(relative) ||
                relative.Equals("..", StringComparison.Ordinal) ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"STFS entry '{entry.Path}' escapes the extraction directory.");
            }

            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                progress?.Report(new StfsProgress(StfsProgressKind.DirectoryAdded, $"/{outputPath}", entry.StartBlock, 0));
                continue;
            }

            // A skipped file keeps its recorded output path but is neither reported nor counted.
            if (skipExisting && File.Exists(target))
            {
                continue;
            }

            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // FileMode.Create truncates any existing file, which is then pre-sized to entry.Size;
            // on any failure the partial file is deleted and the exception rethrown.
            try
            {
                using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 0x100000, FileOptions.SequentialScan);
                output.SetLength(entry.Size);
                CopyTo(entry, output);
            }
            catch
            {
                TryDeleteFile(target);
                throw;
            }

            // A missing timestamp leaves the write time as the file system set it, and errors
            // while setting it are ignored.
            if (entry.Modified is { } modified)
            {
                TrySetLastWriteTime(target, modified);
            }

            filesWritten++;
            progress?.Report(new StfsProgress(StfsProgressKind.FileAdded, $"/{outputPath}", entry.StartBlock, entry.Size));
        }

        return filesWritten;
    }
}
