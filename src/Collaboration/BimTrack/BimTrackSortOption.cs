/*
 * Turns a list sort direction and issue property name into the sign prefix and field name that
 * BimTrack sorting expects.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public class BimTrackSortOption : ICollaborationIssuesSortOption
    {
        /// <summary>
        /// Ascending by Id, which yields "+" and "Number".
        /// </summary>
        public static readonly BimTrackSortOption DefaultSortOption = new BimTrackSortOption(
            ListSortDirection.Ascending, nameof(BimTrackIssue.Id)
        );

        public string SortDirection { get; }
        public string Option { get; }

        public BimTrackSortOption(ListSortDirection sortDirection, string issuePropertyName)
        {
            SortDirection = sortDirection == ListSortDirection.Ascending
                ? "+" : "-";
            // Only Id, Title and State have mappings; any other property name falls back to
            // sorting by Number.
            switch (issuePropertyName)
            {
                case nameof(BimTrackIssue.Id):
                    Option = "Number";
                    break;
                case nameof(BimTrackIssue.Title):
                    Option = "Title";
                    break;
                case nameof(BimTrackIssue.State):
                    Option = "Status";
                    break;
                default:
                    Option = "Number";
                    break;
            }
        }
    }
}
