using Eltador.EltadorSettings;
using Eltador.FileSystem;
using Eltador.Localization;

namespace Eltador.ViewModels.Settings
{
    /// <summary>
    /// ViewModel storing data for settings window toolbox properties 
    /// which are used with custom files.
    /// </summary>
    public class SettingsWindowCustomFileData : ObservableObject
    {
        private readonly IFileSystemProvider _systemProvider;

        private ICurrentSingleSetting<string> _fileData;
        /// <summary>
        /// File path containing the file content for the source setting.
        /// </summary>
        public ICurrentSingleSetting<string> FileData
        {
            get => _fileData;
            set => SetProperty(ref _fileData, value);
        }

        private string? _errorMessage;
        /// <summary>
        /// Error message stating problem with the source setting's file content, if any.
        /// </summary>
        public string? ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        private string? _filePath;
        /// <summary>
        /// File path containing the file content for the source setting.
        /// </summary>
        public string? FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        private bool _isFileMissing;
        /// <summary>
        /// Represents whether the associated source setting file exists.
        /// </summary>
        public bool IsFileMissing
        {
            get => _isFileMissing;
            private set
            {
                // The message is refreshed only when the flag turns on; turning it off leaves the
                // previous text in ErrorMessage.
                if (SetProperty(ref _isFileMissing, value) && _isFileMissing)
                {
                    SetErrorMessage();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of <see cref="SettingsWindowCustomFileData"/> view model.
        /// </summary>
        /// <param name="fileData">File containing the source setting data to be used.</param>
        /// <param name="systemProvider">Eltador file system provider.</param>
        public SettingsWindowCustomFileData(ICurrentSingleSetting<string> fileData, IFileSystemProvider systemProvider)
        {
            _fileData = fileData;
            _systemProvider = systemProvider;
            // Setting FilePath here raises the change handler, which writes the same value back
            // into the setting.
            FilePath = fileData.ActiveValue;
            IsFileMissing = CheckFileExistance(FilePath);
        }

        /// <summary>
        /// An empty or whitespace path counts as not missing, so clearing the file never shows an
        /// error.
        /// </summary>
        private bool CheckFileExistance(string? filePath) 
            => !string.IsNullOrWhiteSpace(filePath) && !_systemProvider.Exists(filePath);

        private void SetErrorMessage()
        {
            ErrorMessage = string.Format(Miscellaneous.Generic_CouldNotFindFile, FilePath);
        }

        /// <summary>
        /// Sets all information back to null (and updates error messaging appropriately).
        /// </summary>
        public void ClearData()
        {
            FilePath = null;
            // A null path always yields false, so clearing resets the missing flag without a file
            // system check.
            IsFileMissing = CheckFileExistance(FilePath);
        }

        /// <inheritdoc />
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(FilePath))
            {
                // FilePath changes write through to the setting but do not re-check existence;
                // only a new FileData re-evaluates IsFileMissing.
                FileData.ActiveValue = FilePath;
            }

            if (propertyName == nameof(FileData))
            {
                // Assigning FilePath here also writes the value back into the new setting through
                // the branch above.
                FilePath = FileData.ActiveValue;
                IsFileMissing = CheckFileExistance(FilePath);
            }
        }
    }
}
