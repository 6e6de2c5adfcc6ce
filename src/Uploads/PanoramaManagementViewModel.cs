/*
 * Keeps a collection of panorama view models and shows it through a chain of views that hides
 * migrated cloud entries and sorts newest first. The constructor builds the chain and then
 * subscribes to panorama-provider, migration-data and account events. Panorama reads, whether
 * raised by the provider or produced by RefreshAsync, go to the same OnPanoramaRead handler.
 * Changes to migration data or login state recompute each view model's migration flags and re-run
 * the filter. Dispose removes the four handlers the constructor added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Accounts.Services;
using Eltador.Collections;
using Eltador.ViewModels.Panorama;
using Eltador.ViewModels.UploadsMigration;

namespace Eltador.ViewModels.Uploads
{
    public sealed partial class PanoramaManagementViewModel : ObservableObject, IDisposable
    {
        private readonly IPanoramaProvider _panoramaProvider;
        private readonly IUploadsMigrationDataProvider _uploadsMigrationDataProvider;
        private readonly IDispatcher _dispatcher;
        private readonly PanoramaViewModelFactory _panoramaViewModelFactory;
        private readonly IChaosAccountManager _accountManager;
        private readonly ILogger _logger;
        /// <summary>
        /// First stage of the chain Panoramas, then this filter, then the sorted view, then
        /// FilteredPanoramas; it is kept as a field so its Filter can be re-run when migration data
        /// changes.
        /// </summary>
        private readonly FilteredObservableCollectionView<PanoramaViewModel> _nonMigratedFilter;

        public bool IsUserLoggedIn => _accountManager.State == AccountState.LoggedIn;
        public ObservableCollection<PanoramaViewModel> Panoramas { get; }
        public FilteredObservableCollectionView<PanoramaViewModel> FilteredPanoramas { get; }
        public bool SupportsCloudModification => _panoramaProvider.SupportsCloudModification;

        /// <summary>
        /// Recomputed on every enumeration, yielding each project name once, in the order it first
        /// appears in Panoramas.
        /// </summary>
        public IEnumerable<string> Projects => Panoramas.Select(p => p.Project).Distinct();

        public PanoramaManagementViewModel(
            IPanoramaProvider panoramaProvider,
            IUploadsMigrationDataProvider uploadsMigrationDataStateProvider,
            IDispatcher dispatcher,
            PanoramaViewModelFactory panoramaViewModelFactory,
            IChaosAccountManager accountManager,
            ILogger logger)
        {
            _panoramaProvider = panoramaProvider;
            _uploadsMigrationDataProvider = uploadsMigrationDataStateProvider;
            _dispatcher = dispatcher;
            _panoramaViewModelFactory = panoramaViewModelFactory;
            _accountManager = accountManager;
            _logger = logger;
            Panoramas = new();
            // Uses the local function IsPanoramaShown declared further down; C# local functions
            // can be referenced before their declaration.
            _nonMigratedFilter = new(Panoramas, IsPanoramaShown);
            // Comparing p2 to p1 reverses the usual order, so a panorama created at 10:00 sorts
            // ahead of one created at 09:00.
            SortedObservableCollectionView<PanoramaViewModel> collectionView = new(
                _nonMigratedFilter,
                (p1, p2) =>
                {
                    // Newer timestamps first
                    return p2.TimeOfCreation.CompareTo(p1.TimeOfCreation);
                });


            // Hides a panorama only when it is not processing, is in the cloud, and shows a
            // migration indicator or is legacy. For example, an idle cloud panorama with
            // ShowMigrationIndicator set is hidden, while the same panorama with IsInCloud false
            // is shown.
            bool IsPanoramaShown(PanoramaViewModel p)
            {
                if (p.IsProcessing || !p.IsInCloud || !(p.ShowMigrationIndicator || p.IsLegacyPanorama))
                    return true;
                else
                    return false;
            }

            FilteredPanoramas = new(collectionView);

            // Subscriptions are made after every view exists, and Dispose removes exactly these
            // four.
            _panoramaProvider.PanoramaDeleted += OnPanoramaDeleted;
            _panoramaProvider.PanoramaRead += OnPanoramaRead;
            _uploadsMigrationDataProvider.MigrationDataChanged += PanoramaMigrationDataProvider_OnMigrationDataChanged;
            _accountManager.StateChanged += OnAccountStateChanged;
        }

        public Task RefreshAsync()
        {
            // LoadAllAsync calls back once per loaded item, and each call is routed through
            // OnPanoramaRead with the provider as sender, as if the PanoramaRead event had fired.
            return _panoramaProvider.LoadAllAsync(e =>
            {
                OnPanoramaRead(_panoramaProvider, e);
            });
        }

        /// <summary>
        /// Replaces the cloud entry named by the target's AccountPanoramaGuid with the source's
        /// local file and reports byte progress. TransferAccountData runs only if ReplaceAsync
        /// completes without throwing. Any exception is logged and then rethrown with its original
        /// stack.
        /// </summary>
        public async Task ReplacePanoramaAsync(
            PanoramaViewModel sourcePanorama,
            PanoramaViewModel targetPanorama,
            IProgress<ByteCountProgress> progress)
        {
            try
            {
                await _panoramaProvider.ReplaceAsync(sourcePanorama.FileName,
                    targetPanorama.AccountPanoramaGuid,
                    progress);
                PanoramaViewModel.TransferAccountData(targetPanorama, sourcePanorama);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                throw;
            }
        }

        private void PanoramaMigrationDataProvider_OnMigrationDataChanged(object sender, EventArgs e)
        {
            foreach (PanoramaViewModel panoramaViewModel in Panoramas)
            {
                // When logged in, the flags come from the migration provider; when logged out,
                // both are cleared to false.
                if (IsUserLoggedIn)
                {
                    (bool needsMigration, bool migrationPerformed) =
                        _uploadsMigrationDataProvider.CheckMigrationRequired(panoramaViewModel.Data);
                    panoramaViewModel.SetMigrationStatus(needsMigration, migrationPerformed);
                }
                else
                {
                    panoramaViewModel.SetMigrationStatus(false, false);
                }
            }

            // Re-filtering is marshalled through the dispatcher, so the filtered views update on
            // its thread.
            _dispatcher.Invoke(_nonMigratedFilter.Filter);
        }

        private void OnAccountStateChanged(object sender, AccountStateChangedEventArgs e)
        {
            // The reload is not awaited, so faults in that task are not observed here; the
            // IsUserLoggedIn notification is raised immediately.
            _ = RefreshAsync();
            RaisePropertyChanged(nameof(IsUserLoggedIn));
        }

        /// <summary>
        /// The view model is loaded from the sanitized clone, but the migration check is given the
        /// original data. When logged out, SetMigrationStatus is not called at all.
        /// </summary>
        private PanoramaViewModel CreatePanoramaViewModel(string panoramaFile, PanoramaData data)
        {
            PanoramaViewModel panoramaViewModel = _panoramaViewModelFactory.GenerateViewModel(panoramaFile);
            var sanitizedData = SanitizePanoramaData(data);
            panoramaViewModel.LoadData(sanitizedData);

            if (IsUserLoggedIn)
            {
                (bool needsMigration, bool migrationPerformed) =
                    _uploadsMigrationDataProvider.CheckMigrationRequired(data);

                panoramaViewModel.SetMigrationStatus(needsMigration, migrationPerformed);
            }

            return panoramaViewModel;
        }

        /// <summary>
        /// ??= replaces only a null ProjectName with the localized unknown-project name; a non-null
        /// name, even an empty one, is kept.
        /// </summary>
        private static PanoramaData SanitizePanoramaData(PanoramaData data)
        {
            PanoramaData clone = data.Clone();
            clone.ProjectName ??= Localization.UploadManagement.UnknownProject_Name;

            return clone;
        }

        public void Dispose()
        {
            _panoramaProvider.PanoramaDeleted -= OnPanoramaDeleted;
            _panoramaProvider.PanoramaRead -= OnPanoramaRead;
            _uploadsMigrationDataProvider.MigrationDataChanged -= PanoramaMigrationDataProvider_OnMigrationDataChanged;
            _accountManager.StateChanged -= OnAccountStateChanged;
        }
    }
}
