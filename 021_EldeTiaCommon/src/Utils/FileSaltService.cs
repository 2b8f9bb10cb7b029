/*
 * Keeps one random 16-byte salt per identifier for the whole process. Each salt is stored as a
 * file in the application data "Salts" folder, named by the SHA-256 hex of the identifier, and is
 * cached in memory. GetSalt tries the cache, then a valid file, and otherwise writes a new salt
 * with CreateNew, so processes racing on one identifier end up with the first writer's bytes;
 * recreate overwrites instead. One lock serializes calls within the process. Agreement across
 * processes rests on that exclusive creation and on retried reads.
 */
using System.Security.Cryptography;
using System.Text;
using EldeTia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace EldeTia.Common.Utils;

public sealed class FileSaltService
{
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    private static readonly Lazy<FileSaltService> LazyInstance = new(() => new FileSaltService());

    private const int SaltSizeBytes = 16;
    private const int ReadRetryAttempts = 20;
    /// <summary>
    /// Cache hits are returned without checking the file, so a salt deleted by another process
    /// stays in use here until ClearSalt or recreate.
    /// </summary>
    private readonly Dictionary<string, byte[]> _saltCache = new();
    private readonly object _lock = new();
    private readonly string _saltDirectory;

    public static FileSaltService Instance => LazyInstance.Value;

    private FileSaltService()
    {
        // Throws when no application data directory resolves; CreateDirectory does nothing if the
        // folder already exists.
        var appData = PathUtils.GetApplicationDataDirectory()
            ?? throw new InvalidOperationException("Could not resolve the application data directory for salts.");
        _saltDirectory = Path.Combine(appData, "Salts");
        Directory.CreateDirectory(_saltDirectory);
    }

    public byte[] GetSalt(string fileIdentifier, bool recreate = false)
    {
        lock (_lock)
        {
            string saltFilePath = GetSaltFilePath(fileIdentifier);

            if (!recreate)
            {
                if (_saltCache.TryGetValue(fileIdentifier, out var cached))
                {
                    return cached;
                }

                var existing = TryReadValidSalt(saltFilePath);
                if (existing != null)
                {
                    _saltCache[fileIdentifier] = existing;
                    return existing;
                }
            }

            byte[] salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);

            if (recreate)
            {
                File.WriteAllBytes(saltFilePath, salt);
            }
            else
            {
                // Reached when no file exists or TryReadValidSalt gave up on one of the wrong
                // length. Such a file is deleted so CreateNew can succeed. A 16-byte file is kept
                // and makes CreateNew throw into the race branch.
                TryDeleteCorruptSaltFile(saltFilePath);
                try
                {
                    using var fs = new FileStream(saltFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    fs.Write(salt);
                }
                catch (IOException)
                {
                    // Another process won the creation race; use its salt exclusively.
                    var racedSalt = TryReadValidSalt(saltFilePath);
                    if (racedSalt != null)
                    {
                        _saltCache[fileIdentifier] = racedSalt;
                        return racedSalt;
                    }
                    // If the other process's file never becomes a valid 16-byte salt, the original
                    // IOException propagates and nothing is cached.
                    throw;
                }
            }

            _saltCache[fileIdentifier] = salt;
            return salt;
        }
    }

    private static byte[]? TryReadValidSalt(string saltFilePath)
    {
        // At most 20 attempts with 5 ms sleeps, about 100 ms of waiting; a missing file ends the
        // loop at once with null.
        for (int attempt = 0; attempt < ReadRetryAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(saltFilePath))
                {
                    return null;
                }

                byte[] salt = File.ReadAllBytes(saltFilePath);
                if (salt.Length == SaltSizeBytes)
                {
                    return salt;
                }
                // Transient partial read: the creator is mid-write. Retry.
            }
            catch (IOException)
            {
                // Sharing violation: the creator has not released the file yet. Retry.
            }

            Thread.Sleep(5);
        }

        return null;
    }

    private static void TryDeleteCorruptSaltFile(string saltFilePath)
    {
        try
        {
            if (!File.Exists(saltFilePath))
            {
                return;
            }

            // FileShare.None makes this open fail while a writer still holds the file, so a file
            // that is still being written is not deleted.
            using (var fs = new FileStream(saltFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                if (fs.Length == SaltSizeBytes)
                {
                    return;
                }
            }

            Logger.LogWarning(
                "Discarding salt file {SaltFilePath} with unexpected length; secrets protected with the lost salt cannot be recovered and must be re-entered",
                saltFilePath);
            File.Delete(saltFilePath);
        }
        catch (IOException)
        {
            // Locked by another process; the next call retries.
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied; the file is left in place.
        }
    }

    public void ClearSalt(string fileIdentifier)
    {
        lock (_lock)
        {
            string saltFilePath = GetSaltFilePath(fileIdentifier);
            if (File.Exists(saltFilePath))
            {
                File.Delete(saltFilePath);
            }

            // Dropping the cache entry as well makes the next GetSalt create a new salt.
            _saltCache.Remove(fileIdentifier);
        }
    }

    private string GetSaltFilePath(string fileIdentifier)
    {
        // SHA-256 gives 32 bytes, written as 64 lowercase hex characters plus ".salt", so any
        // identifier maps to a fixed-length file name.
        string saltFileName = HashIdentifier(fileIdentifier) + ".salt";
        return Path.Combine(_saltDirectory, saltFileName);
    }

    private static string HashIdentifier(string input)
    {
        using var sha256 = SHA256.Create();
        byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (byte b in hashBytes)
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }
}
