/*
 * Backs one light preset in a list and lets it be renamed in place. Edit starts an edit and
 * snapshots the name; Save trims the name and renames through ILightManagement, while Cancel
 * restores the snapshot. A preset begun as new is deleted instead when its edit is cancelled or
 * its save fails. Duplicate, reset and delete pass this preset's Id to ILightManagement.
 * PresetChanged events for this Id refresh the name, except during a save or for a new preset.
 * After state changes, command availability is requeried through the captured synchronization
 * context.
 */
using Eltador.Helper;
using System.Windows.Input;

namespace Eltador.ViewModels.LightManagement;

public sealed class LightPresetViewModel : ObservableObject
{
    private readonly ILightManagement _lightManagement;
    private readonly SynchronizationContext _synchronizationContext;

    private string _name;
    private string _originalName;
    private bool _isEditing;
    /// <summary>
    /// Stays null until the first BeginEdit, whose `??=` fixes whether this preset counts as new.
    /// </summary>
    private bool? _isNew;
    /// <summary>
    /// True while EndEditAsync runs, so the PresetChanged raised by its own rename does not cancel
    /// the edit or overwrite Name.
    /// </summary>
    private bool _isSaving;

    public Guid Id { get; }

    public ICommand EditCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DeleteCommand { get; }

	public string Name
	{
		get => _name;
		set
		{
			if (SetProperty(ref _name, value))
            {
                UpdateCommands();
            }
		}
	}

	public bool IsEditing
	{
		get => _isEditing;
		private set { SetProperty(ref _isEditing, value); }
	}

	/// <summary>
	/// Only this name is trimmed and the match ignores case, so "Evening " clashes with an existing
	/// "evening". The preset's own entry is skipped by Id.
	/// </summary>
	public bool IsUniqueName => !_lightManagement.Presets.Any(p => p.Id != Id && string.Equals(p.Name, Name.Trim(), StringComparison.InvariantCultureIgnoreCase));

    public bool? IsNew
	{
		get => _isNew;
		set { SetProperty(ref _isNew, value); }
	}

    public LightPresetViewModel(Guid id, string name, ILightManagement lightManagement, SynchronizationContext synchronizationContext)
    {
        Id = id;
        _name = name;
        _originalName = name;
        _lightManagement = lightManagement;
        _synchronizationContext = synchronizationContext;

        EditCommand = new RelayCommand(x => BeginEdit(), _ => !IsEditing);
        DuplicateCommand = new RelayCommand(x => DuplicateAsync(), _ => !IsEditing);
        ResetCommand = new RelayCommand(x => ResetAsync(), _ => !IsEditing);
        SaveCommand = new RelayCommand(x => EndEditAsync(), _ => IsEditing && IsUniqueName);
        CancelCommand = new RelayCommand(_ => CancelEdit(), _ => IsEditing);
        // Deleting is disabled when only one preset remains.
        DeleteCommand = new RelayCommand(x => DeleteAsync(), _ => !IsEditing && _lightManagement.Presets.Count > 1);

        _lightManagement.PresetChanged += WeakEventHandler.Build<PresetChangedEventArgs>(
            OnLightPresetChanged,
            this,
            h => _lightManagement.PresetChanged -= h
        );
    }

    private void OnLightPresetChanged(object? sender, PresetChangedEventArgs e)
    {
        if (e.Preset == Id && !_isSaving)
        {
            var preset = _lightManagement.Presets.FirstOrDefault(p => p.Id == e.Preset);

            if (preset is not null)
            {
                // A new preset keeps the name being typed; an existing one drops any open edit and
                // takes the name from the store.
                if (!IsNew.GetValueOrDefault())
				{
					if (IsEditing)
					{
						CancelEdit();
					}

					Name = _originalName = preset.Name;
				}
            }
        }
    }

    public void BeginEdit(bool isNew = false)
    {
        // Only the first BeginEdit decides IsNew; later calls keep the earlier value.
        IsNew ??= isNew;
        IsEditing = true;
        _originalName = _name;
        UpdateCommands();
    }

    public void CancelEdit()
    {
        // Cancelling a new preset removes it rather than restoring a name. DeleteAsync is started
        // without being awaited and calls UpdateCommands itself after deleting.
        if (IsNew.GetValueOrDefault())
		{
            DeleteAsync();
            return;
		}

        Name = _originalName;
        IsEditing = false;

        UpdateCommands();
    }

    public async Task EndEditAsync()
    {
        _isSaving = true;

        try
        {
            IsEditing = false;

            // A blank name, or a false result from the rename, goes to CancelEdit. That restores
            // the snapshot, or deletes a new preset.
            if (!String.IsNullOrWhiteSpace(Name) && await _lightManagement.RenamePresetAsync(Id, Name.Trim()))
            {
                // Stores the trimmed name, so " Night " becomes "Night" in both Name and the
                // snapshot.
                _originalName = Name = _name.Trim();

                if (IsNew.GetValueOrDefault())
                {
                    IsNew = false;

                    // A new preset is applied only after its first successful save.
                    _lightManagement.ApplyPreset(Id);
                }
            }
            else
            {
                CancelEdit();
            }
        }
        finally
        {
            _isSaving = false;
        }

        UpdateCommands();
    }

    public async Task DuplicateAsync()
    {
        var name = Helper.NameHelper.GetNextValidIndexName(_lightManagement.Presets.Select(p => p.Name), Name, " ");
        await _lightManagement.DuplicatePresetAsync(Id, name);

        UpdateCommands();
    }

    private async Task ResetAsync()
    {
        await _lightManagement.ResetPresetAsync(Id);
    }

    private async Task DeleteAsync()
    {
        await _lightManagement.DeletePresetAsync(Id);

        UpdateCommands();
    }

    /// <summary>
    /// The requery callback is posted to the captured context, so command states are refreshed on
    /// that context's thread.
    /// </summary>
    private void UpdateCommands() => RelayCommand.InvalidateRequerySuggested(action =>
    {
        _synchronizationContext.Post(_ => action(), null);
    });
}
