/*
 * Reads and writes BCF zip archives through XmlSerializer instances for the project, markup and
 * viewpoint documents. Writing creates the project file, copies the extension schema and version
 * file from embedded resources, then adds one folder per topic named after its guid. Reading loads
 * the project entry first, collects every markup entry, and then resolves each topic's viewpoint
 * and optional snapshot by the topic guid. Duplicate or unresolvable topics are skipped and
 * reported back through an out list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Eltador.ViewModels.Collaboration.Bcf.Dto;

namespace Eltador.ViewModels.Collaboration.Bcf
{
    public class BcfSerializer
    {
        /// <summary>
        /// Archive entry names for the version and extension files, paired with the embedded
        /// resources whose bytes are copied into them.
        /// </summary>
        private const string VersionFileName = "bcf.version";
        private const string EltadorVersionResourceName = "Eltador.ViewModels.Collaboration.Bcf.Dto.eltador_bcf.version";
        private const string ExtensionFileName = "extension.xsd";
        private const string EltadorExtensionResourceName = "Eltador.ViewModels.Collaboration.Bcf.Dto.eltador_extensions.xsd";
        private const string MarkupFileName = "markup.bcf";

        /// <summary>
        /// Public so the importer can locate the project entry without a full deserialization.
        /// </summary>
        public const string ProjectFileName = "project.bcfp";
        public const string ViewpointFileName = "viewpoint.bcfv";
        public const string SnapshotFileName = "snapshot.png";
        public const string IssuePositionFileName = "issuePositionIcon.jpg";

        /// <summary>
        /// Each serializer is built once per instance and reused for every entry of its type.
        /// </summary>
        private readonly XmlSerializer _projectSerializer = new XmlSerializer(typeof(ProjectExtension));
        private readonly XmlSerializer _markupSerializer = new XmlSerializer(typeof(Markup));
        private readonly XmlSerializer _visualizationInfoSerializer = new XmlSerializer(typeof(VisualizationInfo));

        /// <summary>
        /// The archive is opened with leaveOpen set, so the caller's stream stays open after the
        /// archive writes its directory and the caller remains responsible for disposing it.
        /// </summary>
        public void Serialize(BcfProjectData bcfProjectData, Stream serializationStream)
        {
            using (var archive = new ZipArchive(serializationStream, ZipArchiveMode.Create, true))
            {
                // There is some weird dependency with setting the schema in code and not through some magic attribute.
                bcfProjectData.ProjectExtension.ExtensionSchema = ExtensionFileName;

                // The project entry is written first, before any topic folders, once the schema
                // reference above has been set on the extension.
                var projectFileEntry = archive.CreateEntry(ProjectFileName);
                SerializeEntry(projectFileEntry, bcfProjectData.ProjectExtension, _projectSerializer);

                // Copy extensions to the zip file
                CreateEntryFromResource(archive, ExtensionFileName, EltadorExtensionResourceName);
                CreateEntryFromResource(archive, VersionFileName, EltadorVersionResourceName);

                foreach (var topicData in bcfProjectData.Topics)
                {
                    SerializeTopic(archive, topicData);
                }
            }
        }

        /// <summary>
        /// Copies an embedded resource byte for byte into a new archive entry; the resource name
        /// must match one embedded in the executing assembly.
        /// </summary>
        private void CreateEntryFromResource(ZipArchive archive, string entryName, string resourceName)
        {
            var entry = archive.CreateEntry(entryName);
            using (var resourceToCopy = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                using (var entryStream = entry.Open())
                {
                    resourceToCopy.CopyTo(entryStream);
                }
            }
        }

        private void SerializeEntry(ZipArchiveEntry entry, object data, XmlSerializer serializer)
        {
            using (var entryStream = entry.Open())
            {
                serializer.Serialize(entryStream, data);
            }
        }

        /// <summary>
        /// Builds a guid-named folder containing the markup, the viewpoint and, if present,
        /// snapshot bytes. For a topic guid G this gives G/markup.bcf, G/viewpoint.bcfv and
        /// G/snapshot.png.
        /// </summary>
        private void SerializeTopic(ZipArchive archive, BcfTopicData topicData)
        {
            var folderName = $"{topicData.Markup.Topic.Guid}/";

            // An explicit directory entry is added alongside the files that use it as a prefix.
            archive.CreateEntry(folderName);

            var markupEntry = archive.CreateEntry(folderName + MarkupFileName);
            SerializeEntry(markupEntry, topicData.Markup, _markupSerializer);

            var viewpointInfoEntry = archive.CreateEntry(folderName + ViewpointFileName);
            SerializeEntry(viewpointInfoEntry, topicData.VisualizationInfo, _visualizationInfoSerializer);

            // A topic without a snapshot gets no snapshot entry, and import treats a missing
            // snapshot as null.
            if (topicData.Snapshot != null)
            {
                using (var snapStream = archive.CreateEntry(folderName + SnapshotFileName).Open())
                {
                    snapStream.Write(topicData.Snapshot, 0, topicData.Snapshot.Length);
                }
            }
        }

        /// <summary>
        /// The project entry must exist exactly once or BcfContentElementNotFoundException is
        /// thrown. Topics are returned in markup entry order, and skipped ones are listed by guid
        /// and title.
        /// </summary>
        public BcfProjectData Deserialize(Stream deserializationStream, out IEnumerable<(Guid Guid, string DisplayName)> invalidTopics)
        {
            var invalidTopicList = new List<(Guid Guid, string DisplayName)>();
            // Some validation and error handling (except for exception tracking) is missing here. Not sure what's the
            // best approach to validate the validity of the content. For a start, let's assume all is fine and the file
            // has the correct format.

            ProjectExtension projectExtension;
            var topics = new List<BcfTopicData>();

            // This archive owns and disposes the passed stream when reading is finished.
            using (var zipFile = new ZipArchive(deserializationStream, ZipArchiveMode.Read))
            {

                // We need the project file first, so we know the name of the project the file was exported from.
                try
                {
                    var projectEntry = zipFile.Entries.Single(x => x.Name.Contains(ProjectFileName));
                    projectExtension = DeserializeProject(projectEntry);
                }
                catch (Exception)
                {
                    throw new BcfContentElementNotFoundException("Project File");
                }

                // Markups are matched by entry name alone, so every file named like the markup
                // file is read regardless of its folder.
                var markups = new List<Markup>();
                // Gather all markup elements.
                foreach (var markupEntry in zipFile.Entries.Where(x => x.Name.Contains(MarkupFileName)))
                {
                    markups.Add(DeserializeMarkup(markupEntry));
                }

                // When two markups share a topic guid, the first one read is kept and each later
                // one is reported as invalid.
                foreach (var markup in markups)
                {
                    try
                    {
                        // No support for duplicates; ignore them
                        if (topics.Any(x => x.Markup.Topic.Guid == markup.Topic.Guid))
                        {
                            // new Guid parses the topic's guid string; if that string does not
                            // parse, the exception leaves Deserialize instead of being recorded.
                            invalidTopicList.Add((new Guid(markup.Topic.Guid), markup.Topic.Title));
                            continue;
                        }

                        topics.Add(DeserializeTopic(markup, zipFile.Entries));
                    }

                    // Ignore broken topics here and create a list of topic display names and corresponding guids.
                    catch(ArgumentNullException)
                    {
                        // Raised, for example, when a markup has no viewpoint list and Single
                        // receives a null source.
                        invalidTopicList.Add((new Guid(markup.Topic.Guid), markup.Topic.Title));
                    }
                    // Assuming data consistency of bcf file, which can't be ensured. In this special case violations are
                    // caught throug the validity of the guid
                    catch(InvalidOperationException)
                    {
                        // Raised by Single when a topic has no matching viewpoint or entry, or
                        // more than one.
                        invalidTopicList.Add((new Guid(markup.Topic.Guid), markup.Topic.Title));
                    }
                }
            }

            invalidTopics = invalidTopicList;
            return new BcfProjectData(projectExtension, topics);
        }

        /// <summary>
        /// Opens the entry and returns the deserialized project extension; used both here and by
        /// the importer's validation.
        /// </summary>
        public ProjectExtension DeserializeProject(ZipArchiveEntry projectEntry)
        {
            var projectStream = projectEntry.Open();
            return (ProjectExtension)_projectSerializer.Deserialize(projectStream);
        }

        private Markup DeserializeMarkup(ZipArchiveEntry markupEntry)
        {
            var markupStream = markupEntry.Open();
            return (Markup)_markupSerializer.Deserialize(markupStream);
        }

        /// <summary>
        /// The markup must reference exactly one viewpoint whose file names are viewpoint.bcfv and
        /// snapshot.png. Entries are matched by full path containing both the topic guid and the
        /// file name, so G/viewpoint.bcfv matches for topic G.
        /// </summary>
        private BcfTopicData DeserializeTopic(Markup markup, IReadOnlyCollection<ZipArchiveEntry> entries)
        {
            var topicGuid = markup.Topic.Guid;

            var viewpoint = markup.Viewpoints.Single(x => x.Viewpoint == ViewpointFileName && x.Snapshot == SnapshotFileName);

            var viewpointEntry = entries.Single(x => x.FullName.Contains(topicGuid) && x.FullName.Contains(viewpoint.Viewpoint));

            var visualizationInfo = DeserializeViewpoint(viewpointEntry);

            // Carrying on the guid from the viewpoint element here (should always be the same).
            visualizationInfo.Guid = viewpoint.Guid;

            // SingleOrDefault makes the snapshot optional but still throws when more than one
            // entry matches.
            var snapshotEntry = entries.SingleOrDefault(x => x.FullName.Contains(topicGuid) && x.FullName.Contains(viewpoint.Snapshot));
            var snapshotData = snapshotEntry == null ? null : ReadSnapshotData(snapshotEntry);

            return new BcfTopicData(markup, visualizationInfo, snapshotData);
        }

        private VisualizationInfo DeserializeViewpoint(ZipArchiveEntry viewpointEntry)
        {
            var viewpointStream = viewpointEntry.Open();
            return (VisualizationInfo)_visualizationInfoSerializer.Deserialize(viewpointStream);
        }

        /// <summary>
        /// The entry stream is copied into memory so the whole snapshot comes back as one byte
        /// array.
        /// </summary>
        private byte[] ReadSnapshotData(ZipArchiveEntry snapshotEntry)
        {
            using (var zipSnapshotStream = snapshotEntry.Open())
            {
                // Write the contents to an intermediate memory stream
                using (var memStream = new MemoryStream())
                {
                    zipSnapshotStream.CopyTo(memStream);
                    return memStream.ToArray();
                }
            }
        }
    }
}
