/*
 * Checkbox state for a tag or category filter. It starts from the snapshot's active flag and
 * raises change notifications when toggled.
 */
#nullable enable

namespace Eltador.ViewModels.Assets
{
    public class TagState : ObservableObject
    {
        private bool _isChecked;

        public TagState(QueryGroupSnapshot snapshot)
        {
            Snapshot = snapshot;
            _isChecked = snapshot.IsActive;
        }

        public QueryGroupSnapshot Snapshot { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
