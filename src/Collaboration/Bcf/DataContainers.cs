/*
 * Plain holders passed between the BCF importer, serializer and converter: the import outcome, the
 * project validation result, and the project and per-topic data read from or written to an
 * archive.
 */
using System;
using System.Collections.Generic;
using Eltador.ViewModels.Collaboration.Bcf.Dto;

namespace Eltador.ViewModels.Collaboration.Bcf
{
    public class BcfImportResult
    {
        public BcfImportStates State { get; set; }
        public string BcfProjectName { get; set; }
        /// <summary>
        /// Filled only on a successful import; otherwise it stays null.
        /// </summary>
        public IEnumerable<(Guid Guid, string DisplayName)> InvalidIssues { get; set; }
    }

    public class BcfProjectValidationResult
    {
        public bool Valid { get; set; }
        public string ProjectName { get; set; }
    }

    public class BcfProjectData
    {
        public ProjectExtension ProjectExtension { get; }
        /// <summary>
        /// Holds the list passed to the constructor itself, so later changes to that list show
        /// through here.
        /// </summary>
        public ICollection<BcfTopicData> Topics { get; }

        public BcfProjectData(ProjectExtension projectExtension, List<BcfTopicData> topics)
        {
            ProjectExtension = projectExtension;
            Topics = topics;
        }
    }

    public class BcfTopicData
    {
        public Markup Markup { get; }
        public VisualizationInfo VisualizationInfo { get; }
        /// <summary>
        /// Raw snapshot image bytes, or null when the topic has none.
        /// </summary>
        public byte[] Snapshot { get; }

        public BcfTopicData(Markup markup, VisualizationInfo visualizationInfo, byte[] snapshot)
        {
            Markup = markup;
            VisualizationInfo = visualizationInfo;
            Snapshot = snapshot;
        }
    }
}
