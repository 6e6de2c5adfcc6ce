/*
 * Imports and exports BCF archives of collaboration issues. Export converts issues to BCF project
 * data, then writes it with the serializer to a file that replaces any existing one. Import first
 * checks that the archive's project name matches the current document. It then deserializes the
 * topics, converts them back into issues with screenshot bytes, stores the screenshots as
 * resources and saves all issues through the provider. Import reports its outcome as a
 * BcfImportResult instead of throwing, except for failures raised during project validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Eltador.FileSystem;
using Eltador.ViewModels.Collaboration.Bcf.Dto;

namespace Eltador.ViewModels.Collaboration.Bcf
{
    public class BcfImporterExporter
    {
        private readonly CollaborationIssueConverter _collaborationIssueConverter;
        private readonly BcfSerializer _bcfSerializer;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;
        private readonly IImageLoader _imageLoader;

        public BcfImporterExporter(CollaborationIssueConverter collaborationIssueConverter, BcfSerializer bcfSerializer, IFileSystemProvider fileSystemProvider, ILogger logger, IImageLoader imageLoader)
        {
            _collaborationIssueConverter = collaborationIssueConverter;
            _bcfSerializer = bcfSerializer;
            _fileSystemProvider = fileSystemProvider;
            _logger = logger;
            _imageLoader = imageLoader;
        }

        /// <summary>
        /// Conversion runs before the target file is touched, so a conversion failure is logged and
        /// rethrown while any existing file at that path stays unchanged.
        /// </summary>
        public async Task ExportAsync(ICollection<IEmbeddedCollaborationIssue> issues, IEmbeddedCollaborationIssuesProvider issuesProvider, string projectName, string filename)
        {
            BcfProjectData bcfProjectData;
            try
            {
                bcfProjectData = await _collaborationIssueConverter.ConvertToBcfProjectDataAsync(issues, issuesProvider, projectName, _imageLoader).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogException(exception);
                throw;
            }

            try
            {
                // An existing file is removed so the new archive is not written into older
                // contents.
                if (_fileSystemProvider.Exists(filename))
                {
                    _fileSystemProvider.Delete(filename);
                }

                using (var s = _fileSystemProvider.OpenWrite(filename))
                {
                    _bcfSerializer.Serialize(bcfProjectData, s);
                }
            }
            catch
            {
                // Removes the partly written archive so a failed export leaves no file behind; the
                // original exception is then rethrown.
                _fileSystemProvider.Delete(filename);
                throw;
            }
        }

        /// <summary>
        /// Returns InvalidProjectname when the archive belongs to another project, GenericError
        /// when reading, converting or saving fails, and Success otherwise. InvalidIssues is set
        /// only on success.
        /// </summary>
        public async Task<BcfImportResult> ImportAsync(IEmbeddedCollaborationIssuesProvider issuesProvider, string documentName, string filename)
        {
            // Validation runs outside the try below, so a missing or duplicated project entry
            // surfaces as BcfContentElementNotFoundException rather than a GenericError result.
            var validationResult = ValidateProject(documentName, filename);
            if (!validationResult.Valid)
            {
                return new BcfImportResult
                {
                    State = BcfImportStates.InvalidProjectname,
                    BcfProjectName = validationResult.ProjectName
                };
            }

            IEnumerable<(Guid Guid, string DisplayName)> invalidTopics;
            try
            {
                BcfProjectData bcfProjectData;
                using (var fs = _fileSystemProvider.OpenRead(filename))
                {
                    bcfProjectData = _bcfSerializer.Deserialize(fs, out invalidTopics);
                }

                // Topics that the serializer skipped as duplicates or broken are not part of
                // bcfProjectData, so only valid topics become issues.
                var issuesAndScreenshotData = _collaborationIssueConverter.ConvertBcfTopicsToIssues(bcfProjectData.Topics);

                // Any exception from saving, including one the save step has already logged, is
                // turned into a GenericError result.
                await SaveIssuesAndResourcesAsync(issuesProvider, issuesAndScreenshotData);
            }
            catch (Exception)
            {
                return new BcfImportResult
                {
                    State = BcfImportStates.GenericError,
                    BcfProjectName = validationResult.ProjectName
                };
            }

            return new BcfImportResult
            {
                State = BcfImportStates.Success,
                BcfProjectName = validationResult.ProjectName,
                InvalidIssues = invalidTopics
            };
        }

        /// <summary>
        /// Opens the archive on its own stream, separate from the one Deserialize reads later, and
        /// reads only the project entry. Valid is true only when the stored project name equals
        /// documentName exactly, with case counting.
        /// </summary>
        private BcfProjectValidationResult ValidateProject(string documentName, string filename)
        {
            using (var archive = new ZipArchive(_fileSystemProvider.OpenRead(filename), ZipArchiveMode.Read))
            {
                try
                {
                    // Single requires exactly one entry whose name contains the project file name;
                    // none or several throw and are reported as a missing project file.
                    var projectEntry = archive.Entries.Single(x => x.Name.Contains(BcfSerializer.ProjectFileName));
                    var bcfProject = _bcfSerializer.DeserializeProject(projectEntry);

                    if (bcfProject.Project.Name != documentName)
                    {
                        return new BcfProjectValidationResult { Valid = false, ProjectName = bcfProject.Project.Name };
                    }

                    return new BcfProjectValidationResult { Valid = true, ProjectName = bcfProject.Project.Name };

                }
                catch (Exception)
                {
                    throw new BcfContentElementNotFoundException("Project File");
                }
            }
        }

        /// <summary>
        /// Screenshots are saved first so each issue's Image holds its new resource id before the
        /// issues themselves are saved.
        /// </summary>
        private async Task SaveIssuesAndResourcesAsync(IEmbeddedCollaborationIssuesProvider issuesProvider, ICollection<(IEmbeddedCollaborationIssue Issue, byte[] ScreenshotData)> issuesAndScreenshotData)
        {
            // Save resources using the provider
            foreach (var (issue, image) in issuesAndScreenshotData.Where(t => t.ScreenshotData != null))
            {
                // Issues without screenshot bytes are filtered out above, so each image reaching
                // this point has data to build a thumbnail from.
                var thumbnail = CollaborationImageGenerator.CreateThumbnailData(image);

                var resource = new CollaborationResourceData("Screenshot", image, thumbnail);

                issuesProvider.CreateResource(resource);

                await issuesProvider.SaveResourceAsync(resource, out var imageIdGuid);

                issue.Image = imageIdGuid;
            }

            // The next id is the number of imported issues, so three imported issues give 3, and
            // an empty import gives 0.
            var nextId = issuesAndScreenshotData.Any() ? issuesAndScreenshotData.Count : 0;

            // Saving this data replaces the provider's issue set with the imported issues while
            // keeping the provider's current issue states.
            var data = new EmbeddedIssuesData(
                issuesAndScreenshotData.Select(x => x.Issue),
                nextId,
                issuesProvider.IssueStates);

            try
            {
                await issuesProvider.SaveAllIssuesAsync(data);
            }
            catch (Exception exception)
            {
                _logger.LogException(exception);
                throw;
            }
        }
    }
}
