/*
 * Records acceptance of the license agreements as a marker file in the user data folder, with a
 * file name built from the product version. Reading IsLicenseAccepted checks whether that file
 * exists, and setting it creates or deletes the file. Every file-system failure is logged and
 * swallowed, so a failed read counts as not accepted and a failed write leaves the state as it
 * was. In QA mode reads always report acceptance, but writes still create or delete the file.
 */
using Eltador.FileSystem;
using Eltador.Time;

namespace Eltador.ViewModels.Licensing;

public class LicenseAcceptanceProvider : ILicenseAcceptanceProvider
{
    private const string LicenseAcceptanceMessage =
        "This file indicates that the Chaos EULA and Global Consumer Privacy Policy are accepted.";

    private readonly IApplicationDirectories _applicationDirectories;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IVersionReader _versionReader;
    private readonly ILogger _logger;

    public bool IsLicenseAccepted
    {
        get
        {
            // Don't show licensing window in QA mode
            if (EnvironmentVariables.QaMode)
            {
                return true;
            }

            return LicenseAcceptanceFileExists();
        }
        set
        {
            // Both branches check for the file first, so setting the same value twice leaves the
            // file as it is.
            if (value)
            {
                CreateLicenseAcceptanceFile();
            }
            else
            {
                DeleteLicenseAcceptanceFile();
            }
        }
    }

    public LicenseAcceptanceProvider(
        IApplicationDirectories applicationDirectories,
        IFileSystemProvider fileSystemProvider,
        IVersionReader versionReader,
        ILogger logger)
    {
        _applicationDirectories = applicationDirectories;
        _fileSystemProvider = fileSystemProvider;
        _versionReader = versionReader;
        _logger = logger;
    }

    private string GetLicenseAcceptanceFilePath()
    {
        var directoryPath = _applicationDirectories.ChaosUserData;
        var fileName = GetLicenseAcceptanceFileName(_versionReader.ProductVersion);

        return Path.Combine(directoryPath, fileName);
    }

    private static string GetLicenseAcceptanceFileName(Version version)
    {
        // Minor and Build are padded to two digits, so a Minor of 5 appears as 05; acceptance
        // recorded under one product version is not found under another.
        return $".agreementsAccepted{version.Major}{version.Minor:D2}{version.Build:D2}";
    }

    private bool LicenseAcceptanceFileExists()
    {
        try
        {
            var filePath = GetLicenseAcceptanceFilePath();
            return _fileSystemProvider.Exists(filePath);
        }
        catch (Exception ex)
        {
            // Any failure while building the path or checking the file makes the getter report
            // false.
            _logger.LogException(ex);
            return false;
        }
    }

    private void CreateLicenseAcceptanceFile()
    {
        try
        {
            var filePath = GetLicenseAcceptanceFilePath();
            // An existing file is left untouched, so its content and timestamps stay as first
            // written.
            if (!_fileSystemProvider.Exists(filePath))
            {
                var parentFolder = Path.GetDirectoryName(filePath)!;
                if (!_fileSystemProvider.DirectoryExists(parentFolder))
                {
                    _fileSystemProvider.CreateDirectory(parentFolder);
                }

                // Only the file's existence is ever read back, so the text written here is
                // informational.
                using var sw = _fileSystemProvider.CreateText(filePath);
                sw.Write(LicenseAcceptanceMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    private void DeleteLicenseAcceptanceFile()
    {
        try
        {
            var filePath = GetLicenseAcceptanceFilePath();
            if (_fileSystemProvider.Exists(filePath))
            {
                _fileSystemProvider.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }
}
