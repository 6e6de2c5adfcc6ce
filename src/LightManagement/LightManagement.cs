/*
 * Tracks the light presets embedded in the renderer's active document and resolves per-light
 * configuration overrides, consulting a preview provider first and the active preset second. When
 * the observed document changes, it swaps in a provider made by the factory, rebuilds the metadata
 * list and payload cache, and resets the active preset. Payloads are cached lazily by id, and the
 * provider's DataChanged notifications prune or refresh that cache and raise OverrideChanged and
 * PresetChanged. A preset added to an empty list lives only in memory as temporary until a later
 * write persists it, and the provider's Added notification then marks it permanent. While this
 * class writes a preset, it records that preset's id in _updateLightsId so the resulting Modified
 * notification keeps the freshly written cache entry.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

using DynamicData;

using Eltador.Collections;
using Eltador.Logging;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Default implementation of the <see cref="ILightManagement" /> interface.
/// </summary>
public sealed class LightManagement : ILightManagement, INotifyPropertyChanged
{
	private readonly IEmbeddedLightPresetsProviderFactory _presetsProviderFactory;
	private readonly Eltador.Renderer.IRendererActiveDocumentObserver _rendererDocumentObserver;
	private readonly Func<EltadorScene> _getScene;
	private readonly ILogger _logger;
	private readonly ObservableCollection<LightPresetMetadata> _presets = new();
	/// <summary>
	/// Payload cache keyed by preset id, filled lazily by TryGetData; it also holds the data of a
	/// temporary preset the provider does not yet store.
	/// </summary>
	private readonly ConcurrentDictionary<Guid, EmbeddedData<LightPreset>> _presetsData = new();
	private IEmbeddedLightPresetsProvider? _presetsProvider;
	/// <summary>
	/// Takes precedence over the active preset in TryGetOverride.
	/// </summary>
	private ILightOverrideProvider? _preview;
	/// <summary>
	/// Null means defaults, so no preset overrides apply.
	/// </summary>
	private Guid? _activePreset;
	/// <summary>
	/// Id of the preset this class is currently writing; while it matches,
	/// OnPresetsProviderDataChanged keeps that preset's cache entry instead of evicting it.
	/// </summary>
	private Guid? _updateLightsId;

	/// <inheritdoc />
	public event EventHandler<PresetChangedEventArgs>? PresetChanged;

	/// <inheritdoc />
	public event EventHandler<OverrideChangedEventArgs>? OverrideChanged;

	/// <inheritdoc />
	public event PropertyChangedEventHandler? PropertyChanged;

	public Guid? ActivePreset
	{
		get => _activePreset;
		private set
		{
			if (_activePreset == value)
				return;

			// Ids not present in Presets are ignored, so ApplyPreset with an unknown id leaves the
			// value unchanged and raises nothing; null is always accepted.
			if (value is Guid id && !Presets.Any(p => p.Id == id))
				return;

			_activePreset = value;

			// Runs only when a live scene is available; failures are logged by TryUsingScene and
			// do not stop the notification.
			TryUsingScene(s => s.ClearLightIconCache());

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActivePreset)));
		}
	}

	public Eltador.Collections.ReadOnlyObservableCollection<LightPresetMetadata> Presets { get; }

	/// <summary>Initializes a new instance of the <see cref="LightManagement"/> class.</summary>
	/// <param name="embeddedLightPresetsProviderFactory">The factory to construct <see cref="IEmbeddedLightPresetsProvider" />s.</param>
	/// <param name="rendererDocumentObserver">The <see cref="Eltador.Renderer.IRendererActiveDocumentObserver" />.</param>
	/// <param name="getScene">A function that returns the current <see cref="EltadorScene" />.</param>
	/// <param name="logger">The <see cref="ILogger" />.</param>
	public LightManagement(
		IEmbeddedLightPresetsProviderFactory embeddedLightPresetsProviderFactory,
		Eltador.Renderer.IRendererActiveDocumentObserver rendererDocumentObserver,
		Func<EltadorScene> getScene,
		ILogger logger)
	{
		_presetsProviderFactory = embeddedLightPresetsProviderFactory;
		_rendererDocumentObserver = rendererDocumentObserver;
		_getScene = getScene;
		_logger = logger;

		// The handler ignores the property name, so any property change on the observer reruns
		// UpdatePresetsProvider.
		rendererDocumentObserver.PropertyChanged += OnActiveDocumentChanged;

		// Runs before Presets is assigned; the ActivePreset = null it may trigger returns at the
		// equality check because the field is still null.
		UpdatePresetsProvider();

		Presets = new Eltador.Collections.ReadOnlyObservableCollection<LightPresetMetadata>(_presets);
	}

	/// <inheritdoc />
	public void ApplyDefaults() => ActivePreset = null;

	/// <inheritdoc />
	public void ApplyPreset(Guid id) => ActivePreset = id;

	/// <inheritdoc />
	public bool TryGetOverride(CadPersistentId lightId, out LightConfig config)
	{
		// A preview entry wins even when the active preset also configures the same light.
		if (_preview?.TryGetOverride(lightId, out config) ?? false)
			return true;

		if (ActivePreset is Guid presetId &&
			TryGetCachedPreset(presetId, out var preset))
		{
			// A light missing from the preset returns false with a default config.
			return preset.Lights.TryGetValue(lightId, out config);
		}

		config = default;
		return false;
	}

	/// <inheritdoc />
	public async Task<bool> TrySetOverrideAsync(params IEnumerable<(CadPersistentId, LightConfig)> lightConfigs)
	{
		try
		{
			// Returns false when no configs are given, there is no provider or active preset, or
			// the preset's data cannot be found.
			if (lightConfigs.Any() &&
				_presetsProvider is IEmbeddedLightPresetsProvider provider &&
				ActivePreset is Guid presetId &&
				TryGetData(presetId, out var data))
			{
				// For a temporary active preset, the cached payload is replaced with a fresh
				// snapshot of the scene lights before the given configs are applied, and the write
				// below then persists it through the provider.
				if (Presets.Any(p => p.Id == ActivePreset && p.IsTemporary))
				{
					_presetsData[presetId] = data = new(data.Name, CreatePreset());
				}

				var preset = data.Payload;
				foreach (var (lightId, config) in lightConfigs)
					preset.Lights[lightId] = config;

				_updateLightsId = presetId;
				// The marker is cleared when the await completes, whether SetAsync succeeds or
				// throws.
				using (Disposable.Create(() => _updateLightsId = null))
				{
					await provider.SetAsync(presetId, data);
				}

				OverrideChanged?.Invoke(this, new(presetId, lightConfigs.Select(l => l.Item1).ToArray()));

				return true;
			}
		}
		catch (Exception ex)
		{
			// Any failure, including in the provider write, is logged and reported as false.
			_logger.LogException(ex, "Failed to set light override config", LogLevel.Error);
		}

		return false;
	}

	/// <summary>
	/// Reads the provider directly and bypasses the cache, so a temporary preset unknown to the
	/// provider yields false; a null id instead yields a snapshot of the current scene, or false
	/// when no usable scene exists.
	/// </summary>
	public bool TryGetFullPreset(Guid? id, [NotNullWhen(true)] out LightPreset? presetData)
	{
		if (id.HasValue &&
			(_presetsProvider?.TryGetPayload(id.Value, out var data) ?? false))
		{
			presetData = data.Payload;
			return true;
		}

		if (!id.HasValue)
		{
			presetData = CreatePreset();
			return presetData is not null;
		}

		presetData = null;
		return false;
	}

	private void OnActiveDocumentChanged(object? sender, PropertyChangedEventArgs e) => UpdatePresetsProvider();

	private void UpdatePresetsProvider()
	{
		var provider = _rendererDocumentObserver.Source is not null
			? _presetsProviderFactory.CreateForDocument(_rendererDocumentObserver.Source)
			: null;

		// Providers are compared by reference; only a different instance triggers unsubscribing,
		// clearing the list and cache (dropping any temporary preset), and reloading all metadata
		// as non-temporary.
		if (!ReferenceEquals(provider, _presetsProvider))
		{
			if (_presetsProvider is not null)
				_presetsProvider.DataChanged -= OnPresetsProviderDataChanged;

			_presets.Clear();
			_presetsData.Clear();

			_presetsProvider = provider;

			if (_presetsProvider is not null)
			{
				_presets.AddRange(
					_presetsProvider.AllMetadata
				.Select(md => new LightPresetMetadata(md.Id, md.Name, false)));

				_presetsProvider.DataChanged += OnPresetsProviderDataChanged;
			}

			// Raises PropertyChanged only if a preset was active.
			ActivePreset = null;
		}
	}

	/// <summary>Adds a new preset asynchronously.</summary>
	/// <param name="name">The name of the preset.</param>
	/// <param name="cancellationToken">The <see cref="CancellationToken" />.</param>
	/// <returns>The metadata of the new preset, or <see langword="null"/>, if no preset could be created.</returns>
	public async Task<LightPresetMetadata?> AddPresetAsync(string name, CancellationToken cancellationToken)
	{
		// Duplicate names are rejected, and null is returned when there is no provider or no scene
		// snapshot.
		if (_presetsProvider is not null && !_presetsProvider.ContainsName(name))
		{
			if (CreatePreset() is LightPreset preset)
			{
				var (id, data) = _presetsProvider.GetOrCreateEmbeddedData(name);
				// A preset added to an empty list is temporary: it is added locally with the data
				// from GetOrCreateEmbeddedData and not written. Otherwise a lone temporary preset
				// is saved first, the new snapshot is written, and the new entry reaches Presets
				// only through the provider's Added notification.
				var result = new LightPresetMetadata(id, name, Presets.Count == 0);

				if (result.IsTemporary)
				{
					_presets.Add(result);
					_presetsData[id] = data;
				}
				else
				{
					await SaveTemporaryPresetAsync();
					await _presetsProvider.SetAsync(id, new EmbeddedData<LightPreset>(name, preset));
				}

				return result;
			}
		}

		return null;
	}

	/// <summary>Renames a preset asynchronously.</summary>
	/// <param name="id">The unique identifier of the preset to rename.</param>
	/// <param name="name">The new name of the preset.</param>
	/// <param name="cancellationToken">The <see cref="CancellationToken" />.</param>
	/// <returns>A <see cref="Task{Boolean}" /> representing the result of the command; <see langword="true" /> if the preset was renamed, <see langword="false" /> otherwise.</returns>
	public async Task<bool> RenamePresetAsync(Guid id, string name, CancellationToken cancellationToken)
	{
		if (_presetsProvider is not null &&
			TryGetData(id, out var data))
		{
			// An unchanged name counts as success without writing.
			if (data.Name == name)
				return true;

			var existingMetadata = Presets.FirstOrDefault(p => p.Id == id);
			if (existingMetadata is not null && existingMetadata.IsTemporary)
			{
				// A temporary rename stays local, replacing both the metadata record and the
				// cached entry.
				_presets.Replace(existingMetadata, existingMetadata with { Name = name });
				_presetsData[id] = new(name, data.Payload);

				return true;
			}
			else if (!_presetsProvider.ContainsName(name))
			{
				// The list picks up the new name through the provider's Modified notification.
				await _presetsProvider.RenameAsync(id, name);
				return true;
			}
		}

		return false;
	}

	/// <summary>Duplicates a preset asynchronously.</summary>
	/// <param name="id">The unique identifier of the preset to duplicate.</param>
	/// <param name="name">The new name of the preset.</param>
	/// <param name="cancellationToken">The <see cref="CancellationToken" />.</param>
	/// <returns>The unique identifier of the duplicated preset, if the operation was successful; <see langword="null" />, otherwise.</returns>
	public async Task<Guid?> DuplicatePresetAsync(Guid id, string name, CancellationToken cancellationToken)
	{
		if (_presetsProvider is not null &&
			!_presetsProvider.ContainsName(name))
		{
			// This evicts a temporary entry from the cache, so copying that preset reads its
			// payload back from the provider through TryGetData.
			await SaveTemporaryPresetAsync();

			if (TryGetCachedPreset(id, out var preset))
			{
				var (newId, data) = _presetsProvider.GetOrCreateEmbeddedData(name);
				await _presetsProvider.SetAsync(newId, new EmbeddedData<LightPreset>(name, preset));

				return newId;
			}
		}

		return null;
	}

	/// <summary>Resets a preset asynchronously.</summary>
	/// <param name="id">The unique identifier of the preset to reset.</param>
	/// <param name="cancellationToken">The <see cref="CancellationToken" />.</param>
	/// <remarks>The command removes all embedded lights from the specified preset and associates the current model lights.</remarks>
	public async Task ResetPresetAsync(Guid id, CancellationToken cancellationToken)
	{
		if (_presetsProvider is not null &&
			Presets.FirstOrDefault(p => p.Id == id) is LightPresetMetadata metadata)
		{
			if (CreatePreset() is LightPreset preset)
			{
				// Set before the write and cleared after it, so the Modified notification does not
				// evict the entry stored below.
				_updateLightsId = id;

				// Falls back to the list's name when the provider has no metadata for the id, as
				// for a temporary preset.
				var name = _presetsProvider.AllMetadata.FirstOrDefault(md => md.Id == id)?.Name ?? metadata.Name;

				using (Disposable.Create(() => _updateLightsId = null))
				{
					_presetsData.Remove(id, out _);

					var data = new EmbeddedData<LightPreset>(name, preset);
					await _presetsProvider.SetAsync(id, data);

					_presetsData[id] = data;
				}

				// Notify all observers
				if (ActivePreset == id)
					OverrideChanged?.Invoke(this, new(id, preset.Lights.Keys.ToArray()));
			}
		}
	}

	/// <summary>Deletes a preset asynchronously.</summary>
	/// <param name="id">The unique identifier of the preset to delete.</param>
	/// <param name="cancellationToken">The <see cref="CancellationToken" />.</param>
	/// <remarks>A temporary preset is only removed if it is not the active preset.</remarks>
	public async Task DeletePresetAsync(Guid id, CancellationToken cancellationToken)
	{
		// Persisted presets are deleted through the provider, and the list entry goes away on its
		// Removed notification. A temporary preset is removed locally only when it is not active;
		// otherwise nothing happens.
		if (_presetsProvider is not null &&
			_presetsProvider.ContainsId(id))
		{
			await _presetsProvider.DeleteAsync(id);
		}
		else if (Presets.FirstOrDefault(p => p.Id == id) is LightPresetMetadata metadata &&
			metadata.IsTemporary &&
			ActivePreset != id)
		{
			_presets.Remove(metadata);
			_presetsData.Remove(id, out _);
		}
	}

	/// <inheritdoc />
	public void SetPreview(ILightOverrideProvider? preview)
	{
		// The dirty set combines the new preview's ids with the old preview's ids when the
		// instance changes; for example, old {A,B} and new {B,C} give {A,B,C}. Passing the same
		// instance again reports only its ids, and the event is always raised.
		var dirtyLights = new HashSet<CadPersistentId>();

		dirtyLights.AddRange(preview?.LightIds ?? []);

		if (!ReferenceEquals(_preview, preview))
		{
			dirtyLights.AddRange(_preview?.LightIds ?? []);
			_preview = preview;
		}

		OverrideChanged?.Invoke(this, new(_activePreset, dirtyLights.ToArray()));
	}

	/// <summary>
	/// Snapshots each scene light's config through a LightViewModel bound to this instance. Returns
	/// null when the scene is missing or disposed, or when building throws, for example when
	/// ToDictionary meets a duplicate PersistentId, since TryUsingScene catches and logs the
	/// exception.
	/// </summary>
	private LightPreset? CreatePreset()
	{
		LightPreset? preset = null;

		TryUsingScene(
			scene =>
			{
				preset = new ()
				{
					Lights = scene.CadWorld.LightItems
						.Select(l => new LightViewModel(l, this))
						.ToDictionary(vm => vm.PersistentId, vm => vm.GetConfig()),
				};
			});

		return preset;
	}

	private void OnPresetsProviderDataChanged(object? sender, StoredDataObjectsModificationsEventArgs e)
	{
		// The cast relies on this handler being subscribed only to presets providers.
		var provider = (IEmbeddedLightPresetsProvider)sender!;

		foreach (var removed in e.Modifications.Removed)
		{
			if (_presets.FirstOrDefault(md => md.Id == removed) is LightPresetMetadata metadata)
			{
				_presets.Remove(metadata);
				_presetsData.Remove(metadata.Id, out _);
			}
		}

		foreach (var added in e.Modifications.Added)
		{
			if (provider.AllMetadata.FirstOrDefault(md => md.Id == added) is EmbeddedMetadata addedMetadata)
			{
				// Potentially replace temporary preset
				if (_presets.FirstOrDefault(p => p.Id == added) is LightPresetMetadata existingMetadata &&
					existingMetadata.IsTemporary)
				{
					_presets.Replace(existingMetadata, new LightPresetMetadata(addedMetadata.Id, addedMetadata.Name, false));
				}
				else
				{
					_presets.Add(new LightPresetMetadata(addedMetadata.Id, addedMetadata.Name, false));
				}
			}
		}

		foreach (var modified in e.Modifications.Modified)
		{
			if (provider.AllMetadata.FirstOrDefault(md => md.Id == modified) is EmbeddedMetadata modifiedMetadata)
			{
				var name = modifiedMetadata.Name;

				// Only a name change replaces the record, which also clears IsTemporary.
				if (_presets.FirstOrDefault(p => p.Id == modified) is LightPresetMetadata existingMetadata &&
					name != existingMetadata.Name)
				{
					_presets.Replace(
						existingMetadata,
						existingMetadata with
						{
							Name = name,
							IsTemporary = false,
						});
				}
			}

			// Unless this class wrote the preset itself, the stale entry is evicted and reloaded
			// so observers get the provider's new light ids.
			if (_updateLightsId != modified)
			{
				_presetsData.Remove(modified, out _);

				if (TryGetCachedPreset(modified, out var preset))
				{
					// New preset data from modified provider
					OverrideChanged?.Invoke(this, new(modified, preset.Lights.Keys.ToArray()));
				}
			}

			// Raised for every modified id, including ones this class wrote.
			PresetChanged?.Invoke(this, new() { Preset = modified });
		}
	}

	private async Task SaveTemporaryPresetAsync()
	{
		// Applies only when the list holds exactly one preset and it is temporary. A fresh scene
		// snapshot is saved rather than the cached payload, and the cache entry is evicted so
		// later reads come from the provider.
		if (Presets.Count == 1 && Presets[0] is LightPresetMetadata metadata &&
			metadata.IsTemporary &&
			_presetsProvider is IEmbeddedLightPresetsProvider provider &&
			CreatePreset() is LightPreset preset)
		{
			_presetsData.Remove(metadata.Id, out _);
			await provider.SetAsync(metadata.Id, new(metadata.Name, preset));
		}
	}

	/// <summary>
	/// Assigns the out value in both branches; returns false when the data is missing or its
	/// payload is null.
	/// </summary>
	private bool TryGetCachedPreset(Guid id, [NotNullWhen(true)] out LightPreset? presetData) =>
		TryGetData(id, out var data) ? (presetData = data.Payload) is not null : (presetData = null) is not null;

	private bool TryGetData(Guid id, [NotNullWhen(true)] out EmbeddedData<LightPreset>? data)
	{
		if (_presetsData.TryGetValue(id, out data))
			return true;

		// Provider hits are stored in the cache and served from it until evicted.
		if (_presetsProvider?.TryGetPayload(id, out EmbeddedData<LightPreset>? embeddedData) ?? false)
		{
			data = _presetsData[id] = embeddedData;
			return true;
		}

		data = null;
		return false;
	}

	private bool TryUsingScene(Action<EltadorScene> action)
	{
		try
		{
			// A null or disposed scene returns false without invoking the action, and exceptions
			// from the getter or the action are logged and also return false.
			if (_getScene() is EltadorScene { IsDisposed: false } scene)
			{
				action(scene);
				return true;
			}
		}
		catch (Exception ex)
		{
			_logger.LogException(ex, "Could not access Eltador Scene", LogLevel.Error);
		}

		return false;
	}
}
