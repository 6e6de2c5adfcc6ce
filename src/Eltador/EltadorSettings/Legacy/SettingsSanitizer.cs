/*
 * Ensures every enabled custom file setting has its bytes loaded. For the icon, skybox, loading
 * screen and UI overlay, it reads the file into the content field when that field is empty and a
 * path is given, and switches the feature off if no bytes could be obtained. All changes are made
 * in place through ref parameters on the SettingsData fields.
 */
using System;
using Eltador.FileSystem;

namespace Eltador.EltadorSettings.Legacy
{
    public class SettingsSanitizer : ISettingsSanitizer
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        
        public SettingsSanitizer(IFileSystemProvider fileSystemProvider)
        {
            _fileSystemProvider = fileSystemProvider;
        }
        public void Sanitize(SettingsData data)
        {
            SanitizeFile(ref data.CustomIconEnabled, ref data.CustomIconFile, ref data.CustomIconFileContent);
            SanitizeFile(ref data.SkyboxFromFile, ref data.SkyboxFile, ref data.SkyboxFileContent);
            SanitizeFile(ref data.CustomLoadingScreenEnabled, ref data.CustomLoadingScreenFile,
                ref data.CustomLoadingScreenFileContent);
            SanitizeFile(ref data.CustomUiOverlayEnabled, ref data.CustomUiOverlayFile, ref data.CustomUiOverlayFileContent);
        }

        private void SanitizeFile(ref bool isEnabled, ref string file, ref byte[] fileCache)
        {
            // Disabled entries are left untouched, even with a path and no content.
            if (isEnabled)
            {
                // An already filled cache is kept and the file is not read again. IO and access
                // errors are swallowed so that the flag below is cleared instead, while other
                // exceptions propagate.
                if (fileCache == null && !string.IsNullOrEmpty(file))
                {
                    try
                    {
                        fileCache = _fileSystemProvider.ReadAllBytes(file);
                    }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
                }

                if (fileCache == null)
                {
                    // Sanitized state
                    isEnabled = false;
                }
            }
        }
    }
}
