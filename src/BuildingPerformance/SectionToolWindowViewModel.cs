/*
 * Drives the section tool window. It tracks the chosen building and floor and keeps one horizontal
 * section plane for the chosen floor in the scene's section plane set. Room detection updates
 * decide whether the user may pick a building. Scene plane changes re-insert the floor plane if
 * other code dropped it. Both subscriptions are weak and tied to the current mode's subscription
 * lifetime.
 */
using Eltador.BuildingPerformance;

using System.ComponentModel;
using System.Reactive.Disposables;

namespace Eltador.ViewModels.BuildingPerformance;

public class SectionToolWindowViewModel : ObservableObject
{
    private readonly EltadorScene              _eltadorScene;

    private GlmSharp.vec4?                     _activeSectionPlane;
    private bool                               _isAdding;
    private BuildingViewModel?                 _selectedBuilding;
    private FloorViewModel?                    _selectedFloor;
    private bool                               _canSelectBuilding;

    public SectionToolWindowViewModel(
        IApplicationState       applicationState,
        Func<EltadorScene>      getEltadorScene,
        RoomDetectionHandler    roomHandler)
    {
        _eltadorScene = getEltadorScene();
        RoomHandler   = roomHandler;

        // Runs once up front so buildings detected before the subscription are already reflected.
        HandleRoomDetection(RoomHandler, EventArgs.Empty);

        RoomHandler.RoomsChanged += WeakEventHandler.Build<EventHandler, EventArgs>(
            HandleRoomDetection,
            applicationState.CurrentModeSubscriptionLifetime,
            handler => RoomHandler.RoomsChanged -= handler);

        PropertyChangedWeakEventManager.AddHandler(
            _eltadorScene,
            SectionPlanesChanged,
            applicationState.CurrentModeSubscriptionLifetime,
            nameof(EltadorScene.SectionPlanes));
    }

    public RoomDetectionHandler RoomHandler { get; }

    public BuildingViewModel? SelectedBuilding
    {
        get => _selectedBuilding;
        set
        {
            // A new building invalidates the floor. Clearing it goes through the SelectedFloor
            // setter, which removes the old section plane.
            if (SetProperty(ref _selectedBuilding, value))
            {
                SelectedFloor = null;
            }
        }
    }

    public FloorViewModel? SelectedFloor
    {
        get => _selectedFloor;
        set
        {
            if (SetProperty(ref _selectedFloor, value))
            {
                ApplySection();
            }
        }
    }

    public bool CanSelectBuilding
    {
        get => _canSelectBuilding;
        set => SetProperty(ref _canSelectBuilding, value);
    }

    public void ClearSelection()
    {
        SelectedFloor = null;

        // When the building was chosen automatically, it stays selected and only the floor is
        // cleared.
        if (CanSelectBuilding)
        {
            SelectedBuilding = null;
        }
    }

    private void HandleRoomDetection(object? sender, EventArgs e)
    {
        // With exactly one building it is selected and locked. With any other count, selection is
        // unlocked and the earlier choice is kept.
        if (RoomHandler.Buildings.Count == 1)
        {
            SelectedBuilding   = RoomHandler.Buildings[0];
            CanSelectBuilding  = false;
            return;
        }

        CanSelectBuilding = true;
    }

    private void SectionPlanesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Called after other code changed the planes. The active plane is not removed, only
        // re-added if it is missing from the new set.
        ApplySection(remove: false);
    }

    private void ApplySection(bool remove = true)
    {
        // Assigning SectionPlanes below raises the change that calls back in here. This flag stops
        // that re-entry.
        if (_isAdding)
        {
            return;
        }

        var planes = _eltadorScene.SectionPlanes;

        // Only a selection change removes the previous plane. Remove and Add return a new set,
        // which is assigned back at the end.
        if (_activeSectionPlane.HasValue && remove)
        {
            planes = planes.Remove(_activeSectionPlane.Value);
        }

        if (SelectedFloor != null)
        {
            // Normal along Y, with the fourth component equal to the floor elevation plus one. For
            // example, elevation 3.0 gives (0, 1, 0, 4).
            _activeSectionPlane = new GlmSharp.vec4(0, 1, 0, (float)(SelectedFloor.Floor.Elevation + 1));
            // In the remove path the plane is always added. In the re-sync path it is added only
            // if absent, which avoids a duplicate.
            if (remove || !planes.Contains(_activeSectionPlane.Value))
            {
                planes = planes.Add(_activeSectionPlane.Value);
            }
        }
        else
        {
            // With no floor the plane is forgotten. Any copy removed above stays removed.
            _activeSectionPlane = null;
        }

        _isAdding = true;

        _eltadorScene.SectionPlanes = planes;

        _isAdding = false;
    }
}
