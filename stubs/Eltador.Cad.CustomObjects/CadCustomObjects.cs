// Stand-in for the CAD host program: keeps the placed custom objects and the selection in memory.
namespace Eltador.Cad.CustomObjects;

/// <summary>
/// In-memory custom objects of the open design. Objects are added and selected through
/// <see cref="Add"/> and <see cref="Select"/>; what the library writes replaces the selected object
/// and is read back through <see cref="SelectedObject"/> and <see cref="Objects"/>.
/// </summary>
public class CadCustomObjects : ICadCustomObjects
{
    private readonly object _lock = new();
    private readonly List<CustomObject> _objects = new();
    private int _selectedIndex = -1;

    public event EventHandler<SelectedObjectChangedEventArgs>? SelectedObjectChanged;

    /// <summary>Whether the host offers an edit tool for the selection (some hosts have none).</summary>
    public bool SupportsEditTool { get; set; } = true;

    public IReadOnlyList<CustomObject> Objects
    {
        get { lock (_lock) return _objects.ToArray(); }
    }

    public CustomObject? SelectedObject
    {
        get { lock (_lock) return _selectedIndex >= 0 ? _objects[_selectedIndex] : null; }
    }

    public CustomObject? PreviewOfSelectedObject { get; private set; }

    public bool IsEditToolActive { get; private set; }

    /// <summary>Places an object in the design and returns its index.</summary>
    public int Add(CustomObject customObject)
    {
        ArgumentNullException.ThrowIfNull(customObject);
        lock (_lock)
        {
            _objects.Add(customObject);
            return _objects.Count - 1;
        }
    }

    /// <summary>Selects the object at the index (-1 clears the selection) and raises the event.</summary>
    public void Select(int index)
    {
        lock (_lock)
        {
            if (index < -1 || index >= _objects.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            _selectedIndex = index;
        }
        PreviewOfSelectedObject = null;
        IsEditToolActive = false;
        RaiseSelectionChanged();
    }

    public Task SetPreviewOfSelectedObjectAsync(CustomObject? customObject)
    {
        lock (_lock)
        {
            if (_selectedIndex < 0)
                throw new InvalidOperationException("No custom object is selected.");
        }
        PreviewOfSelectedObject = customObject;
        return Task.CompletedTask;
    }

    public Task WriteSelectedObjectAsync(CustomObject? customObject)
    {
        ArgumentNullException.ThrowIfNull(customObject);
        lock (_lock)
        {
            if (_selectedIndex < 0)
                throw new InvalidOperationException("No custom object is selected.");
            _objects[_selectedIndex] = customObject;
        }
        PreviewOfSelectedObject = null;
        return Task.CompletedTask;
    }

    public Task StartEditToolAsync()
    {
        if (SelectedObject == null)
            throw new InvalidOperationException("No custom object is selected.");
        if (!SupportsEditTool)
            throw new NotSupportedException("The host has no edit tool for custom objects.");
        IsEditToolActive = true;
        return Task.CompletedTask;
    }

    private void RaiseSelectionChanged()
    {
        CustomObject? selected = SelectedObject;
        SelectedObjectChanged?.Invoke(this, new SelectedObjectChangedEventArgs(selected, selected != null && SupportsEditTool));
    }
}
