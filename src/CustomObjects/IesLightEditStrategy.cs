/*
 * Edits a light defined by an IES profile, with the luminous intensity kept as a setting. Loading
 * a file reads its bytes into a new IesLight. A change in intensity rebuilds the IesLight and
 * keeps the loaded bytes. Clearing replaces the light with the default spot light but keeps the
 * current intensity. Every path ends in a write to LightEditViewModel.EditedObject.
 */
using System.ComponentModel;
using System.IO;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;
using Eltador.Localization;

namespace Eltador.ViewModels.CustomObjects
{
    public class IesLightEditStrategy : LightEditStrategy
    {
        /// <summary>
        /// Filter in the "description|pattern" form used by file dialogs, with a localized
        /// description and only *.ies files.
        /// </summary>
        internal static readonly string IesFileFilter = $"{SketchUp.LightEdit_Profile_Name}|*.ies";

        private string _iesProfileFullPath;

        public string IesProfileFullPath
        {
            get => _iesProfileFullPath;

            set => SetProperty(ref _iesProfileFullPath, value);
        }

        public ICurrentSingleSetting<double> LuminousIntensity { get; } = new DummySetting<double>();

        public IesLightEditStrategy(LightEditViewModel lightEditViewModel, Light light) : base(lightEditViewModel)
        {
            // An IesLight fills both values and a spot its intensity; otherwise the path stays null
            // and the intensity stays at default.
            if (light is IesLight iesLight)
            {
                IesProfileFullPath = iesLight.FilenameHint;
                LuminousIntensity.ActiveValue = iesLight.LuminousIntensity;
            }
            else if (light is SpotLight spotLight)
            {
                // A spot keeps its intensity when an IES profile is loaded onto it.
                LuminousIntensity.ActiveValue = spotLight.LuminousIntensity;
            }
        }

        public void LoadIesFile(string filepath)
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                // The bytes are read before the path is stored. A failed read throws out of this
                // method and leaves IesProfileFullPath and the edited light unchanged.
                var fileContent = File.ReadAllBytes(filepath);

                IesProfileFullPath = filepath;

                LightEditViewModel.EditedObject = new IesLight
                {
                    LuminousIntensity = LuminousIntensity.ActiveValue,
                    IesFileContent = fileContent,
                    FilenameHint = filepath
                };
            }
        }

        /// <summary>
        /// The IesProfileFullPath property is left as it is here; only the edited light changes.
        /// </summary>
        public void ClearIesFile()
        {
            SwitchToSpot();
        }

        public override void RegisterSettingsObservers()
        {
            LuminousIntensity.PropertyChanged += UpdateLightData;
        }

        public override void UnregisterSettingsObservers()
        {
            LuminousIntensity.PropertyChanged -= UpdateLightData;
        }

        private void UpdateLightData(object sender, PropertyChangedEventArgs e)
        {
            // Precondition: EditedObject must be an IesLight at this point. If it is not, this
            // cast throws.
            var iesData = ((IesLight)LightEditViewModel.EditedObject).IesFileContent;

            LightEditViewModel.EditedObject = new IesLight
            {
                LuminousIntensity = LuminousIntensity.ActiveValue,
                FilenameHint = IesProfileFullPath,
                IesFileContent = iesData
            };
        }

        private void SwitchToSpot()
        {
            // `with` copies a fresh default, so the result has a 60-degree beam and the intensity
            // taken from the setting. For example, an intensity of 500 gives a SpotLight with
            // intensity 500.
            LightEditViewModel.EditedObject = CustomObjectDefaults.SpotLight with
            {
                LuminousIntensity = LuminousIntensity.ActiveValue
            };
        }
    }
}
