using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.ViewModels.ViewManagement;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// Manages the perspective state of all views.
/// </summary>
public class PerspectiveViewsProvider : ObservableObject
{
    private readonly VisualSettingsManager _visualSettingsManager;
    private readonly IEltadorViewDataManager _eltadorViewDataManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="PerspectiveViewsProvider"/> class.
    /// </summary>
    public PerspectiveViewsProvider(VisualSettingsManager visualSettingsManager, IEltadorViewDataManager eltadorViewDataManager)
    {
        _visualSettingsManager = visualSettingsManager;
        _eltadorViewDataManager = eltadorViewDataManager;
    }

    /// <summary>
    /// Rebuilt on every update; only selected views get entries, and unselected ones are absent
    /// rather than false.
    /// </summary>
    private ConcurrentDictionary<ICadView, bool> _viewIsPerspectiveLookup = new();

    /// <summary>
    /// Gets a mapping for all views and the "perspective" state.
    /// </summary>
    public IReadOnlyDictionary<ICadView, bool> ViewIsPerspectiveLookup => _viewIsPerspectiveLookup;

    /// <summary>
    /// Update the projection state for views in the viewmodel and model.
    /// </summary>
    public void UpdateViewsProjectionState(IReadOnlyCollection<ViewItemRenderingViewModel> views)
    {
        _viewIsPerspectiveLookup.Clear();

        if(views is null)
        {
            return;
        }

        // Only selected views are evaluated.
        foreach(var viewModel in views.Where(v => v.IsSelected))
        {
            // Find linked settings preset of camera
            PresetReference? linkedPresetReferenceCandidate;
            Setting.ProjectionMode perspectiveModeSetting = null;

            if(_eltadorViewDataManager.TryGetLinkedSettingsPresetSource(viewModel.View, out var linkedPresetSource))
            {
                linkedPresetReferenceCandidate = new PresetReference(linkedPresetSource.Identifier, linkedPresetSource.Name);
                // The link is dropped unless the view's document actually contains that preset.
                linkedPresetReferenceCandidate = CheckViewLinkedPreset(viewModel.View, linkedPresetReferenceCandidate);
            }
            else
            {
                linkedPresetReferenceCandidate = null;
            }

            if(linkedPresetReferenceCandidate is { } linkedPreset)
            {
                // Determine the prefered camera projection mode via the linked visual settings preset
                if(_visualSettingsManager.TryGetPresetSettingsById(linkedPreset.Id, out var settings)
                    && settings.TryGetValue<Setting.ProjectionMode>(out var perspectiveMode))
                {
                    perspectiveModeSetting = perspectiveMode;
                }
                else
                {
                    perspectiveModeSetting = null;
                }
            }

            // With no linked preset, or no projection setting in it, the view counts as
            // perspective by default.
            var viewIsPerspective = perspectiveModeSetting is null || perspectiveModeSetting.Value == BasicTypes.ProjectionModes.Perspective;
            _viewIsPerspectiveLookup[viewModel.View] = viewIsPerspective;
        }
    }

    /// <summary>
    /// Checks if the reported settings preset contains visual settems
    /// </summary>
    /// <param name="view"><see cref="ICadView"/> to check the linked preset for.</param>
    /// <param name="linkedPreset">The settings preset reference the view links to.</param>
    public PresetReference? CheckViewLinkedPreset(ICadView view, PresetReference? linkedPreset)
    {
        // Check if the reported settings preset exists and contains visual settems
        if(!linkedPreset.HasValue || !_visualSettingsManager.DocumentContainsPresent(view.Document, linkedPreset.Value))
        {
            return null;
        }

        return linkedPreset;
    }

    /// <summary>
    /// Returns a snapshot list, so later updates do not change a list already handed out.
    /// </summary>
    public List<ICadView> GetViewsWithPerspectiveState()
        => _viewIsPerspectiveLookup.Where(v => v.Value)
            .Select(v => v.Key)
            .ToList();
}
