/*
 * Writes IES light profile bytes to files in the application's temporary directory and returns
 * their paths. GetIesTempFilePath builds each path from the supplied name and a SHA-256 hash of
 * the bytes. WriteIesProfileToTemp uses that path as the key of a concurrent map of lazily run
 * writes, so repeated or concurrent requests for the same profile share one write for the life of
 * the cache instance.
 */
#nullable enable

using Eltador.FileSystem;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Eltador.ViewModels.Renderer;

public class IesLightCache
{
    private readonly ILogger _logger;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IApplicationDirectories _applicationDirectories;

    /// <summary>
    /// Keyed by full temp path; each Lazy performs the write on its first Value access and from
    /// then on just returns the path.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<string>> _writtenIesFiles = new();

    // Shouldn't happen, but to keep it robust:
    internal const string FileNameFallback = "IesProfile";

    public IesLightCache(ILogger logger, IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories)
    {
        _logger = logger;
        _fileSystemProvider = fileSystemProvider;
        _applicationDirectories = applicationDirectories;
    }

    public string WriteIesProfileToTemp(byte[] iesData, string iesFileName)
    {
        var tempFile = GetIesTempFilePath(iesData, iesFileName);

        // GetOrAdd may run this factory more than once under contention, but the factory only
        // builds a Lazy, and only the stored Lazy is ever evaluated; ExecutionAndPublication makes
        // concurrent callers wait for that single write. If the write throws, the Lazy caches the
        // exception, so later calls for the same path rethrow it without retrying.
        return _writtenIesFiles.GetOrAdd(tempFile, _ =>
                                                   {
                                                       return new Lazy<string>(() =>
                                                                               {
                                                                                   _fileSystemProvider.WriteAllBytes(tempFile, iesData);
                                                                                   _logger.LogDebug($"Wrote IES Profile to '{tempFile}'");
                                                                                   return tempFile;
                                                                               }, LazyThreadSafetyMode.ExecutionAndPublication);
                                                   })
                               .Value;
    }

    internal string GetIesTempFilePath(byte[] iesData, string iesFileName)
    {
        byte[] hashBytes = SHA256.HashData(iesData);
        // Two uppercase hex characters per hash byte, 64 in all, so identical bytes always give
        // the same name part.
        string hashHex = string.Join(string.Empty, hashBytes.Select(x => x.ToString("X2")));

        string fileName = FileNameFallback;
        if (!string.IsNullOrEmpty(iesFileName))
        {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(iesFileName);
            // A name with any invalid file-name character is replaced by the fallback rather than
            // cleaned. Example: "lamp.ies" with hash H gives "lamp-H.ies" in the temporary
            // directory, while a null or empty name gives "IesProfile-H.ies".
            if (!Path.GetInvalidFileNameChars().Any(fileNameWithoutExtension.Contains))
            {
                fileName = fileNameWithoutExtension;
            }
        }

        return Path.Combine(_applicationDirectories.Temporary, $"{fileName}-{hashHex}.ies");
    }
}
