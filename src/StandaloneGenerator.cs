/*
 * Builds a single-file Windows x64 executable by passing the .NET host bundler a list of
 * source-to-bundle path mappings. Generate picks the host binary, using a temporary copy with its
 * icon replaced when a custom icon file exists. It then asks GetFileSpecs for the files to
 * include. GetFileSpecs resolves each entry from the file list and the user data folder against an
 * ordered set of search directories, then appends the caption, loading-screen, icon and license
 * files. Any temporary host copy is deleted afterward, even when bundling throws.
 */
using System.Runtime.Versioning;
using Microsoft.NET.HostModel.Bundle;
using System.Runtime.InteropServices;

namespace Eltador.ViewModels;

/// <summary>
/// Generator of Regular Walkthrough Standalone starting from a Renderer State.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StandaloneGenerator : IStandaloneGenerator
{
    /// <summary>
    /// Top-level folder name for renderer files inside the bundle. Files from user data are placed
    /// under it, and file-list sources under it are renamed when the real renderer root folder has
    /// a different name.
    /// </summary>
    private const string RendererDirectory = "Renderer";
    public const string StandaloneHostAssemblyName = "Eltador.StandaloneHost";
    public const string CustomCaptionFilename = "StandaloneCaption.txt";
    public const string CustomLoadingScreenName = "StandaloneLoadingScreen";
    public const string CustomIconName = "StandaloneIcon";
    public const string StandaloneFileListName = "StandaloneFileList.txt";
    public const string StandaloneHostExecutable = "Eltador.StandaloneHost.bin";
    private const string LicenseAcknowledgementDirectoryName = "LicenseAcknowledgement";
    private const string LicenseAcknowledgementFileName = "Eltador.ThirdParty.LicenseAcknowledgement.pdf";

    private readonly IApplicationDirectories _applicationDirectories;
    private readonly IStandaloneCustomizationProvider _standaloneCustomizationProvider;

    public StandaloneGenerator(
        IApplicationDirectories applicationDirectories,
        IStandaloneCustomizationProvider standaloneCustomizationProvider)
    {
        _applicationDirectories = applicationDirectories;
        _standaloneCustomizationProvider = standaloneCustomizationProvider;
    }

    /// <summary>
    /// Generates a Standalone executable from the current renderer state.
    /// </summary>
    /// <param name="filepath">The file path.</param>
    /// <param name="userDataPath">The path to the users data folder.</param>
    /// <param name="diagnosticOutput">Diagnosic output switch, false by default.</param>
    /// <param name="compressed">Compression switch, true by default.</param>
    /// <param name="filesToExcludeFromChecking">List of source files to leave out of the bundle.</param>
    public void Generate(string filepath,
                         string userDataPath,
                         bool diagnosticOutput = false,
                         bool compressed = true,
                         List<string>? filesToExcludeFromChecking = null)
    {
        // The output file name and folder both come from filepath. BundleAllContent embeds every
        // spec. The target is fixed to Windows x64 on the runtime version of the current process.
        var bundler = new Bundler(Path.GetFileName(filepath),
                                  Path.GetDirectoryName(filepath),
                                  (compressed ? BundleOptions.EnableCompression : BundleOptions.None) | BundleOptions.BundleAllContent,
                                  OSPlatform.Windows,
                                  Architecture.X64,
                                  Environment.Version,
                                  diagnosticOutput,
                                  StandaloneHostAssemblyName,
                                  true);
        // The default host is the binary shipped next to the running application.
        string executablePath = Path.Combine(AppContext.BaseDirectory, StandaloneHostExecutable);
        string? tempExecutablePath = null;

        try
        {
            string? iconFile = _standaloneCustomizationProvider.CustomIcon;

            if (iconFile != null && File.Exists(iconFile))
            {
                // The shipped host is copied first, so the icon change only ever touches a
                // throwaway file.
                tempExecutablePath = Path.GetTempFileName();
                File.Copy(executablePath, tempExecutablePath, true);

                WindowsExecutableIconChanger.ChangeIcon(tempExecutablePath, iconFile);
                executablePath = tempExecutablePath;
            }

            // Specs are built lazily, so missing-file errors and the caption file write happen
            // during ToArray. Exclusion is an exact string match on the resolved source path. The
            // host spec is prepended with the output file name as its bundle path, which matches
            // the host name given to the Bundler.
            FileSpec[] fileSpecs = GetFileSpecs(userDataPath)
                .Where(fileSpec => filesToExcludeFromChecking == null || !filesToExcludeFromChecking.Contains(fileSpec.SourcePath))
                .Prepend(new FileSpec(executablePath, Path.GetFileName(filepath))).ToArray();

            bundler.GenerateBundle(fileSpecs);
        }
        finally
        {
            // A failed delete is swallowed, so the temporary copy may stay on disk.
            if (tempExecutablePath != null)
            {
                try
                {
                    File.Delete(tempExecutablePath);
                }
                catch
                {
                    // Ignore
                }
            }
        }
    }

    /// <summary>
    /// Each mapping's relative source is tried against the search paths in order, and the first
    /// existing file wins; null or empty search paths are skipped. User data comes first, so its
    /// files take priority. The renderer root's parent is used because rewritten sources start with
    /// the root folder's own name. If no path matches, First throws and the error is rethrown as
    /// FileNotFoundException naming the relative path. Example: user data C:\p with source
    /// sub\a.png resolves to C:\p\sub\a.png.
    /// </summary>
    internal IEnumerable<FileSpec> GetFileSpecs(string userDataPath)
    {
        IEnumerable<string?> searchPaths =
        [
            userDataPath,
            AppContext.BaseDirectory,
            Path.GetDirectoryName(_applicationDirectories.RendererRoot),
            RuntimeEnvironment.GetRuntimeDirectory()
        ];

        return GetFileMappings(userDataPath)
            .Select(entry =>
            {
                try
                {
                    return new FileSpec(
                        searchPaths
                            .Where(sp => !string.IsNullOrEmpty(sp))
                            .Select(sp => Path.Combine(sp!, entry.Value))
                            .First(File.Exists),
                        entry.Key);
                }
                catch
                {
                    throw new FileNotFoundException($"Could not find file for StandaloneHost dependency \"{entry.Value}\".", entry.Value);
                }
            })
            .Concat(GetCustomisationFileSpecs())
            .Concat(GetLicenseAcknowledgementFileSpecs());
    }

    /// <summary>
    /// The caption is rewritten to the temporary folder on every enumeration and bundled under a
    /// fixed name. The loading screen and icon keep their original extension, so D:\art\splash.png
    /// is bundled as StandaloneLoadingScreen.png.
    /// </summary>
    private IEnumerable<FileSpec> GetCustomisationFileSpecs()
    {
        // Write down the exported caption file.
        string captionPath = Path.Combine(_applicationDirectories.Temporary, CustomCaptionFilename);
        File.WriteAllText(captionPath, _standaloneCustomizationProvider.Caption);

        List<FileSpec> fileSpecs =
        [
            new FileSpec(captionPath, CustomCaptionFilename)
        ];

        if (!string.IsNullOrWhiteSpace(_standaloneCustomizationProvider.CustomLoadingScreen))
        {
            fileSpecs.Add(
                new FileSpec(
                    _standaloneCustomizationProvider.CustomLoadingScreen,
                    CustomLoadingScreenName + Path.GetExtension(_standaloneCustomizationProvider.CustomLoadingScreen)));
        }

        if (!string.IsNullOrWhiteSpace(_standaloneCustomizationProvider.CustomIcon))
        {
            fileSpecs.Add(
                new FileSpec(
                    _standaloneCustomizationProvider.CustomIcon,
                    CustomIconName + Path.GetExtension(_standaloneCustomizationProvider.CustomIcon)));
        }

        return fileSpecs;
    }

    /// <summary>
    /// The license file is bundled only if it exists beside the application. It keeps the same
    /// relative folder path inside the bundle.
    /// </summary>
    private IEnumerable<FileSpec> GetLicenseAcknowledgementFileSpecs()
    {
        string licenseAcknowledgementPath = Path.Combine(LicenseAcknowledgementDirectoryName, LicenseAcknowledgementFileName);
        string localHostPath = Path.Combine(AppContext.BaseDirectory, licenseAcknowledgementPath);

        if (File.Exists(localHostPath))
        {
            yield return new FileSpec(localHostPath, licenseAcknowledgementPath);
        }
    }

    /// <summary>
    /// Keys are bundle destination paths and values are relative source paths. A later entry with
    /// the same destination replaces an earlier one, so user data files, added second, override
    /// file-list entries. Each list line is source|destination; a line without a bar uses the same
    /// path for both.
    /// </summary>
    private Dictionary<string, string> GetFileMappings(string userDataPath)
    {
        Dictionary<string, string> fileMappings = new Dictionary<string, string>();
        string rendererRootName = Path.GetFileName(_applicationDirectories.RendererRoot);
        // No rewrite happens when the root name is empty, for example when RendererRoot ends in a
        // separator.
        bool needsRendererRootRewrite = !string.IsNullOrEmpty(rendererRootName) &&
                                        rendererRootName != RendererDirectory;

        // First add files from the standalone file list. This adds all required renderer files.
        string standaloneFileListPath = Path.Combine(AppContext.BaseDirectory, StandaloneFileListName);

        foreach (string line in File.ReadLines(standaloneFileListPath))
        {
            string[] parts = line.Split('|');
            string sourcePath = parts.First();
            string destinationPath = parts.Last();

            if (needsRendererRootRewrite &&
                GetTopLevelDirectory(sourcePath) == RendererDirectory)
            {
                // Remap files from the list to the correct custom renderer directory.
                sourcePath = Path.Combine(rendererRootName, sourcePath[(RendererDirectory.Length + 1)..]);
            }

            fileMappings[destinationPath] = sourcePath;
        }

        // Add files from the user data (user project data folder is mapped to Renderer directory).
        if (Directory.Exists(userDataPath))
        {
            // Every file is enumerated recursively. Its source stays relative so that the user
            // data search path, tried first, finds it.
            foreach (string file in Directory.EnumerateFiles(userDataPath, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(userDataPath, file);
                fileMappings[Path.Combine(RendererDirectory, relativePath)] = relativePath;
            }
        }

        return fileMappings;
    }

    /// <summary>
    /// Returns the text before the first separator of either kind, or null when there is none.
    /// Example: Renderer\a.png gives Renderer, and a.png gives null.
    /// </summary>
    internal static string? GetTopLevelDirectory(string relativePath)
    {
        int separatorIndex = relativePath.IndexOfAny(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);

        return separatorIndex == -1 ? null : relativePath[..separatorIndex];
    }
}
