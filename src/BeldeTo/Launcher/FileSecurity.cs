/*
 * Supports checking files named by a manifest. One method turns a relative path into an absolute
 * one and rejects anything that would land outside the chosen root. The other hashes a file's
 * contents with SHA-256 as lowercase hex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BeldeTo.Launcher;

public static class FileSecurity
{
    /// <summary>
    /// Resolve a manifest-relative path under the currently validated root.
    /// </summary>
    public static string ResolveUnderRoot(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("Manifest path is not relative: " + relativePath);
        }

        // Appending exactly one separator makes the prefix test match whole folder names, so
        // C:\Game2 does not pass for root C:\Game.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(normalizedRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // For root C:\Game, ../x resolves to C:\x, which lacks the C:\Game\ prefix and is
        // rejected. Case is ignored here.
        if (!target.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Manifest path escapes the selected directory: " + relativePath);
        }
        return target;
    }

    public static async Task<string> Sha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var chunk = new byte[1024 * 1024];
        int bytesRead;
        // Reading in 1 MiB chunks keeps memory flat for large files, and the token can stop a long
        // read between chunks.
        while ((bytesRead = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            hash.AppendData(chunk, 0, bytesRead);
        }

        // The hash is 32 bytes, which gives 64 lowercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
