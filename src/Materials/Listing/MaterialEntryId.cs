namespace Eltador.ViewModels.Materials.Listing
{
    /// <summary>
    /// Wraps a CAD material object. Two ids are equal when their wrapped objects are equal under
    /// object.Equals.
    /// </summary>
    public class MaterialEntryId
    {
        private readonly object _nativeId;

        public MaterialEntryId(object nativeId)
        {
            _nativeId = nativeId;
        }

        /// <summary>
        ///     Gets the NativeId of the <see cref="MaterialEntryId" />, which is a unqiue CAD specific identifier. Required for
        ///     backwards compatibility and CAD specific tasks.
        /// </summary>
        public object GetNativeId()
        {
            return _nativeId;
        }

        /// <summary>
        /// Null-aware so that comparing two null ids yields true instead of throwing.
        /// </summary>
        public static bool operator ==(MaterialEntryId left, MaterialEntryId right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(MaterialEntryId left, MaterialEntryId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            var otherId = obj as MaterialEntryId;
            return object.Equals(GetNativeId(), otherId?.GetNativeId());
        }

        public override int GetHashCode()
        {
            // Throws if the wrapped object is null, although Equals still accepts that case.
            return _nativeId.GetHashCode();
        }
    }
}
