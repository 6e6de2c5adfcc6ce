namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// Represents some resource data that can be uploaded to the collaboration server via <see cref="CollaborationResourcesApi" />.
    /// </summary>
    public struct CollaborationResourceData
    {
        /// <summary>
        /// The resource's name. Can be empty.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The resource's raw data.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// The resource's preview data. Can be null if no preview data should be uploaded.
        /// </summary>
        public byte[]? PreviewData { get; }
        
        /// <summary>
        /// Construct a new resource data instance.
        /// </summary>
        public CollaborationResourceData(string name, byte[] data, byte[]? previewData = null)
        {
            // Name may be empty; it is stored as given with no check or default substitution.
            Name = name;
            // The array reference is kept, not copied, so later writes to the caller's array
            // change what gets uploaded.
            Data = data;
            // A null preview means no preview is uploaded, not an empty one.
            PreviewData = previewData;
        }

        /// <summary>
        /// Two resources are the same when they have the same name and the same data (compared by
        /// reference, so changed content counts as a different resource).
        /// </summary>
        public static bool operator ==(CollaborationResourceData left, CollaborationResourceData right) =>
            left.Name == right.Name && ReferenceEquals(left.Data, right.Data) && ReferenceEquals(left.PreviewData, right.PreviewData);

        public static bool operator !=(CollaborationResourceData left, CollaborationResourceData right) => !(left == right);

        public override bool Equals(object? obj) => obj is CollaborationResourceData other && this == other;

        public override int GetHashCode() => HashCode.Combine(Name, Data, PreviewData);
    }
}
