/*
 * Presents CAD views grouped by document, filtered by a query text, and keeps bindings current.
 * Weak subscriptions on the aggregator, export manager and settings re-raise ViewsByDocument,
 * ViewInteractionsAreEnabled and ExportViewGeometryWithinSameProject when their sources change.
 * This instance is the lifetime passed to each subscription, and Dispose only raises Terminated.
 * Selecting a view preselects it for the next start when no rendering session exists, otherwise
 * exports it into the running session, and logs failures as warnings instead of propagating them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Localization;

namespace Eltador.ViewModels.ViewManagement.Cad
{
    /// <preliminary/>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class ViewListViewModel : ObservableObject, IWeakSubscriptionLifetime, IDisposable
    {
        private readonly ViewItemViewModelAggregator _viewsAggregator;
        private readonly IViewExportManager _viewExportManager;
        private readonly ICadConfiguration _cadConfiguration;
        private readonly ISettingsDataProvider _settingsDataProvider;
        private readonly ILogger _logger;
        private readonly TryGetRenderingSession _renderingSessionProvider;
        private readonly ICadRenderingSync _cadRenderingSync;

        /// <summary>
        /// Disabled while any export is running.
        /// </summary>
        public bool ViewInteractionsAreEnabled => !_viewExportManager.IsExportInProgress;

        public string ViewTooltip => string.Format(Eltador.Localization.ViewManagement.CadViews_Tooltip_Body, _cadConfiguration.NameForViews);

        private string _queryText;

        public string QueryText
        {
            get => _queryText;
            set
            {
                // ViewsByDocument is re-raised only when the text actually changed, so bound lists
                // re-enumerate with the new filter.
                if (SetProperty(ref _queryText, value))
                {
                    RaisePropertyChanged(nameof(ViewsByDocument));
                }
            }
        }

        public bool ExportViewGeometryWithinSameProject
        {
            // Read from the current settings on every get; the setter persists changes.
            get => _settingsDataProvider.CurrentSettingsData.GetValue<ExportViewGeometryWithinSameProject, bool>();
            set => UpdateGeometrySettings<ExportViewGeometryWithinSameProject, bool>(value);
        }

        /// <summary>
        /// Serializes the set-and-save pair in UpdateGeometrySettings.
        /// </summary>
        private readonly Lock _lock = new();

        public event EventHandler Terminated;

        public IEnumerable<DocumentViewsGroup> ViewsByDocument
        {
            // An iterator, so filtering runs anew on each enumeration rather than once.
            get
            {
                var viewsByDocument = _viewsAggregator.ViewsByDocument;
                // A null grouping from the aggregator yields an empty sequence.
                foreach (var viewsGroup in viewsByDocument ?? Enumerable.Empty<DocumentViewsGroup>())
                {
                    // Filters each group's Items in place with a case-insensitive substring match;
                    // an empty or null query keeps every view, and a query of "flo" keeps "Floor
                    // Plan".
                    viewsGroup.Items.Filter(view => string.IsNullOrEmpty(QueryText) || view.Name.IndexOf(QueryText, StringComparison.InvariantCultureIgnoreCase) > -1);

                    // Groups with no matching views are left out.
                    if (viewsGroup.Items.Count > 0)
                    {
                        yield return viewsGroup;
                    }
                }
            }
        }

        public ViewListViewModel(ViewItemViewModelAggregator viewsAggregator, IViewExportManager viewExportManager, ICadConfiguration cadConfiguration, ISettingsDataProvider settingsDataProvider, ILogger logger, TryGetRenderingSession renderingSessionProvider, ICadRenderingSync cadRenderingSync)
        {
            _viewsAggregator = viewsAggregator;
            _viewExportManager = viewExportManager;
            _cadConfiguration = cadConfiguration;
            _settingsDataProvider = settingsDataProvider;
            _logger = logger;
            _renderingSessionProvider = renderingSessionProvider;
            _cadRenderingSync = cadRenderingSync;

            // Each handler fires only for the named property, and this instance is its lifetime.
            PropertyChangedWeakEventManager.AddHandler(_viewsAggregator, ViewsAggregator_OnViewsByDocumentChanged, this, nameof(ViewItemViewModelAggregator.ViewsByDocument));
            PropertyChangedWeakEventManager.AddHandler(_viewExportManager, ViewExportManager_OnIsExportInProgress, this, nameof(IViewExportManager.IsExportInProgress));
            _settingsDataProvider.CurrentSettingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(OnSettingChanged, this, h => _settingsDataProvider.CurrentSettingsData.SettingChanged -= h);
        }
        
        public async Task SelectViewAsync(ICadView view)
        {
            try
            {
                // No session means there is nothing to export into yet, so the view is remembered
                // for the next start.
                if (_renderingSessionProvider() is null)
                {
                    await _cadRenderingSync.PreselectViewForNextStartAsync(view);
                }
                else
                {
                    await _viewExportManager.ExportViewAsync(view);
                }
            }
            catch (Exception e)
            {
                // Swallowed after logging, so the returned task completes normally even when
                // selection fails.
                _logger.LogException(e, $"Failed to select {view.Name}", LogLevel.Warning);
            }
        }

        private void ViewsAggregator_OnViewsByDocumentChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(ViewsByDocument));
        }
        
        private void ViewExportManager_OnIsExportInProgress(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(ViewInteractionsAreEnabled));
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only this one setting type is forwarded.
            if (e.SettingType == typeof(ExportViewGeometryWithinSameProject))
            {
                RaisePropertyChanged(nameof(ExportViewGeometryWithinSameProject));
            }
        }

        private void UpdateGeometrySettings<TSetting, TValue>(TValue value) where TSetting : ISingleValueObject<TValue>, new()
        {
            // Equal values return early, skipping the lock and the save.
            if (value.Equals(_settingsDataProvider.CurrentSettingsData.GetValue<TSetting, TValue>()))
            {
                return;
            }

            lock (_lock)
            {
                // Setting and saving happen under one lock so concurrent writes save in order.
                _settingsDataProvider.CurrentSettingsData.SetValue<TSetting, TValue>(value);
                _settingsDataProvider.SaveGeneralSettings();
            }
        }

        public void Dispose()
        {
            Terminated?.Invoke(this, EventArgs.Empty);
        }
    }
}
