/*
 * Describes one upload whose migration failed, as a project name, a creation time and one of four
 * upload kinds. The constructor is private, so instances come only from the three static
 * factories. TypeName turns the kind into a localized display string.
 */
using System;

namespace Eltador.ViewModels.Uploads
{
    public sealed class FailedUploadMigrationViewModel
    {
        public enum UploadType
        {
            MonoPanorama,
            StereoPanorama,
            Standalone,
            Gallery,
        }

        public string ProjectName { get; }
        public DateTime TimeOfCreation { get; }
        public UploadType Type { get; }

        /// <summary>
        /// Maps each of the four kinds to its localized label; any other value, such as an integer
        /// cast to UploadType, yields null.
        /// </summary>
        public string TypeName => Type switch
        {
            UploadType.MonoPanorama => Localization.UploadManagement.UploadType_MonoPanorama,
            UploadType.StereoPanorama => Localization.UploadManagement.UploadType_StereoPanorama,
            UploadType.Standalone => Localization.UploadManagement.UploadType_Standalone,
            UploadType.Gallery => Localization.UploadManagement.UploadType_Gallery,
            _ => null,
        };

        private FailedUploadMigrationViewModel(string projectName, DateTime timeOfCreation, UploadType type)
        {
            ProjectName = projectName;
            TimeOfCreation = timeOfCreation;
            Type = type;
        }

        /// <summary>
        /// The isStereo flag picks the kind: true gives StereoPanorama and false gives
        /// MonoPanorama.
        /// </summary>
        public static FailedUploadMigrationViewModel Panorama(string projectName, DateTime timeOfCreation, bool isStereo)
        {
            return new FailedUploadMigrationViewModel(projectName, timeOfCreation, isStereo ? UploadType.StereoPanorama : UploadType.MonoPanorama);
        }

        public static FailedUploadMigrationViewModel Standalone(string projectName, DateTime timeOfCreation)
        {
            return new FailedUploadMigrationViewModel(projectName, timeOfCreation, UploadType.Standalone);
        }

        public static FailedUploadMigrationViewModel Gallery(string projectName, DateTime timeOfCreation)
        {
            return new FailedUploadMigrationViewModel(projectName, timeOfCreation, UploadType.Gallery);
        }
    }
}
