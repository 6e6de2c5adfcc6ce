/*
 * Observable flag for whether a migration is running. BeginMigration and EndMigration set it
 * through SetProperty, so listeners are notified.
 */
namespace Eltador.ViewModels.UploadsMigration;

public class UploadsMigrationState : ObservableObject
{
    private bool _isMigrating;
    
    public bool IsMigrating
    {
        get => _isMigrating;
        private set => SetProperty(ref _isMigrating, value);
    }

    public void BeginMigration()
    {
        IsMigrating = true;
    }

    public void EndMigration()
    {
        IsMigrating = false;
    }
}
