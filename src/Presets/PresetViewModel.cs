/*
 * Wraps one stored preset reference so its name can be edited in a presets panel. Each name change
 * is checked for being non-blank and unique among the panel's presets, and the result is reported
 * through INotifyDataErrorInfo. Renaming and the start and end of a modification operation are
 * handed to the panel by preset id. Sorting compares names with an alphanumerical comparer.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Comparers;
using Eltador.EltadorSettings;
using VisualSettings = Eltador.Localization.VisualSettings;
using Miscellaneous = Eltador.Localization.Miscellaneous;

namespace Eltador.ViewModels.Presets;
public class PresetViewModel : ObservableObject, IComparable<PresetViewModel>, IComparable, INotifyDataErrorInfo
{
    private readonly PresetReference _presetReference;
    private bool _nameIsDuplicate;
    private bool _nameIsEmpty;
    private string _name;
    private bool _editingIsEnabled;

    public PresetsPanelViewModel PanelViewModel { get; }

    public Guid Id => _presetReference.Id;

    /// <summary>
    /// Static, so it is created once and uses the UI culture of whichever thread first touches the
    /// type, not the culture current at each comparison.
    /// </summary>
    private static readonly AlphaNumericalComparer Comparer = new(Thread.CurrentThread.CurrentUICulture, false);

    public string Name 
    {
        get => _name;
        set
        {
            // The flags are recomputed only when SetProperty reports a change, so assigning the
            // same name again leaves the error state as it was.
            if (SetProperty(ref _name, value))
            {
                _nameIsEmpty = string.IsNullOrWhiteSpace(value);
                // Trimmed names are compared case-insensitively with every other preset, so "Day "
                // clashes with "day". This instance is skipped, so its own name never counts as a
                // duplicate.
                _nameIsDuplicate = PanelViewModel.AllPresets.Any(i => i != this && StringComparer.InvariantCultureIgnoreCase
                                                                                                 .Equals(i.Name?.Trim(), value?.Trim()));

                // HasErrors is computed rather than stored, so it needs its own notification next
                // to ErrorsChanged for bindings to refresh.
                OnPropertyChanged(nameof(HasErrors));
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(Name)));
            }
        }
    }

    public bool EditingIsEnabled
    {
        get => _editingIsEnabled;
        set => SetProperty(ref _editingIsEnabled, value);
    }

    public bool HasErrors => _nameIsDuplicate || _nameIsEmpty 
        ;

    public PresetViewModel(PresetReference presetReference, PresetsPanelViewModel panelViewModel)
    {
        _presetReference = presetReference;
        PanelViewModel = panelViewModel;
        // The backing field is set directly, so no check runs and both error flags stay false
        // until the name first changes.
        _name = presetReference.Name;
        _editingIsEnabled = true;
    }

    /// <summary>
    /// Only asks the panel to rename by id. Neither Name nor the stored reference is changed here.
    /// </summary>
    public Task RenameAsync(string newName)
    {
        return PanelViewModel.RenamePresetAsync(Id, newName);
    }

    public void Reset()
    {
        // Goes through the setter, so the restored name is checked again before the panel's
        // modification operation is ended.
        Name = _presetReference.Name;
        EndRenaming();
    }

    public void BeginRenaming()
    {
        PanelViewModel.BeginPresetModificationOperation(Id);
    }

    public void EndRenaming()
    {
        PanelViewModel.EndPresetModificationOperation();
    }

    #region IComparable

    public int CompareTo(PresetViewModel other)
    {
        return Comparer.Compare(this.Name, other?.Name);
    }

    int IComparable.CompareTo(object obj)
    {
        // Any object that is not a PresetViewModel becomes null through the as cast and is
        // compared as a null name.
        return CompareTo(obj as PresetViewModel);
    }

    #endregion IComparable

    #region INotifyDataErrorInfo

    /// <summary>
    /// Only Name can carry errors, and both messages can be yielded together. Any other property
    /// name gives an empty sequence.
    /// </summary>
    public IEnumerable GetErrors(string propertyName)
    {
        if (propertyName == nameof(Name))
        {
            if (_nameIsDuplicate)
            {
                yield return VisualSettings.PresetSave_NameExists_Title;
            }

            if (_nameIsEmpty)
            {
                yield return Miscellaneous.Generic_NoName_Error;
            }
        }
    }

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    #endregion INotifyDataErrorInfo
}
