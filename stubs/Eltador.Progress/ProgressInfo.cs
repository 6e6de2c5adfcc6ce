// Replacement for the maker's library Eltador.Progress: IProgressInfo/ProgressInfo, observable progress of a long operation (value, title, description, cancellation).
namespace Eltador.Progress
{
    public interface IProgressInfo : System.ComponentModel.INotifyPropertyChanged
    {
        string Title { get; }

        string Description { get; }

        int Value { get; }

        int Maximum { get; }

        bool IsIndeterminate { get; }

        bool IsCompleted { get; }

        bool CanCancel { get; }

        void SetProgress(int value, string title, string? description);

        void SetProgress(int value, int maximum, string title, string? description);

        void SetIndeterminate(string title);

        void SetIndeterminate(string title, string? description);

        void SetCancellationTokenSource(CancellationTokenSource? cancellationTokenSource);

        void Cancel();

        void Complete();

        event EventHandler Completed;
    }

    public class ProgressInfo : ObservableObject, IProgressInfo
    {
        private string _title = string.Empty;
        private string _description = string.Empty;
        private int _value;
        private int _maximum = 100;
        private bool _isIndeterminate;
        private bool _isCompleted;
        private CancellationTokenSource? _cancellationTokenSource;

        public event EventHandler? Completed;

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value ?? string.Empty);
        }

        public string Description
        {
            get => _description;
            private set => SetProperty(ref _description, value ?? string.Empty);
        }

        public int Value
        {
            get => _value;
            private set => SetProperty(ref _value, value);
        }

        public int Maximum
        {
            get => _maximum;
            private set => SetProperty(ref _maximum, value);
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            private set => SetProperty(ref _isIndeterminate, value);
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            private set => SetProperty(ref _isCompleted, value);
        }

        public bool CanCancel => _cancellationTokenSource != null;

        public void SetProgress(int value, string title, string? description) => SetProgress(value, 100, title, description);

        public void SetProgress(int value, int maximum, string title, string? description)
        {
            Maximum = Math.Max(maximum, 0);
            Value = Math.Clamp(value, 0, Maximum);
            Title = title;
            Description = description ?? string.Empty;
            IsIndeterminate = false;
            IsCompleted = false;
        }

        public void SetIndeterminate(string title) => SetIndeterminate(title, null);

        public void SetIndeterminate(string title, string? description)
        {
            Title = title;
            Description = description ?? string.Empty;
            IsIndeterminate = true;
            IsCompleted = false;
        }

        public void SetCancellationTokenSource(CancellationTokenSource? cancellationTokenSource)
        {
            _cancellationTokenSource = cancellationTokenSource;
            RaisePropertyChanged(nameof(CanCancel));
        }

        public void Cancel() => _cancellationTokenSource?.Cancel();

        public void Complete()
        {
            if (IsCompleted) return;
            IsIndeterminate = false;
            Value = Maximum;
            IsCompleted = true;
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
