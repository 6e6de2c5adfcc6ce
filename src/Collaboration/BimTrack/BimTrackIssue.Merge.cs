namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public partial class BimTrackIssue
    {
        /// <summary>
        /// How <see cref="Merge"/> treats values this issue already has.
        /// </summary>
        public enum MergeBehaviour
        {
            /// <summary>
            /// Only values this issue lacks are taken from the other issue.
            /// </summary>
            FillMissingValues,

            /// <summary>
            /// Every value of the other issue replaces this issue's value.
            /// </summary>
            OverrideWithTargetChanges,
        }

        /// <summary>
        /// The issue's preview image, uploaded as the image of its default viewpoint.
        /// </summary>
        public CollaborationResourceData PreviewImage { get; set; }

        /// <summary>
        /// Lays the values of <paramref name="other"/> (a locally edited copy) over this issue, the
        /// server's copy. Identity, author, creation and modification dates and the viewports of
        /// this issue are kept; custom attributes, disciplines, users to notify and confidentiality
        /// are taken from the other issue.
        /// </summary>
        public void Merge(BimTrackIssue other, MergeBehaviour behaviour = MergeBehaviour.FillMissingValues)
        {
            var lastModified = LastModified;
            foreach (var property in MergedProperties)
            {
                if (behaviour == MergeBehaviour.OverrideWithTargetChanges || property.GetValue(this) == null)
                {
                    property.SetValue(this, property.GetValue(other));
                }
            }

            CopyCustomAttributes(other);
            CopyDisciplines(other);
            CopyUsersToNotify(other);
            CopyConfidentiality(other);
            LastModified = lastModified;
        }

        /// <summary>
        /// The public settable properties of the base issue (title, description, state, image,
        /// position, camera) and of this class, without the dates and the default viewport.
        /// </summary>
        private static IReadOnlyCollection<System.Reflection.PropertyInfo> MergedProperties { get; } = typeof(CollaborationIssue)
            .GetProperties()
            .Where(p => p.SetMethod?.IsPublic == true && p.Name is not (nameof(LastModified) or nameof(CreationDate)))
            .Concat(WriteableProperties)
            .ToArray();
    }
}
