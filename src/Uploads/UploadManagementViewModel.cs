/*
 * Holds the state of the upload-management page: the list of project entries, the login state from
 * the account manager, and whether to suggest migrating uploads. OnProjectsChanged keeps the
 * project list in step with a new set of names. Each change reported by the account manager or the
 * migration data provider recomputes every entry's migration-ready flag and re-raises the
 * dependent properties. Both subscriptions are built with this instance as owner and with an
 * unsubscribe callback.
 */
using Eltador.Accounts.Services;
using Eltador.ViewModels.UploadsMigration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Eltador.ViewModels.Uploads
{
    /// <summary>
    /// One project row. Its migration-ready flag raises change notifications because it is
    /// refreshed in place rather than by replacing the row.
    /// </summary>
    public class UploadManagementProjectViewModel : ObservableObject
    {
        private bool _containsMigrationReadyContent;

        public string Name { get; init; }

        public bool ContainsMigrationReadyContent
        {
            get => _containsMigrationReadyContent;
            set => SetProperty(ref _containsMigrationReadyContent, value);
        }
    }

    public sealed class UploadManagementViewModel : ObservableObject
    {
        private readonly IChaosAccountManager _accountManager;
        private readonly IUploadsMigrationDataProvider _uploadsMigrationDataProvider;
        private bool _isMigrationSuggested = true;
        
        private string? _selectedProject;

        public string? SelectedProject
        {
            get => _selectedProject;
            set => SetProperty(ref _selectedProject, value);
        }

        public bool UserIsLoggedIn => _accountManager.State == AccountState.Success;

        public bool IsLogInRequired => !UserIsLoggedIn;

        /// <summary>
        /// True only while the suggestion is not dismissed, the user is logged in and the provider
        /// reports at least one migration-ready item. The setter stores only the dismiss flag.
        /// </summary>
        public bool IsMigrationSuggested
        {
            get => _isMigrationSuggested && UserIsLoggedIn && _uploadsMigrationDataProvider.GetCurrentMigrationReadyItemsCount() > 0;
            set => SetProperty(ref _isMigrationSuggested, value);
        }

        public string UploadsUri { get; } = "https://uploads.example/collaboration";

        public ObservableCollection<UploadManagementProjectViewModel> Projects { get; } = new();

        public UploadManagementViewModel(IUploadsMigrationDataProvider uploadsMigrationDataProvider, IChaosAccountManager chaosAccountManager)
        {
            _uploadsMigrationDataProvider = uploadsMigrationDataProvider;
            _accountManager = chaosAccountManager;

            _accountManager.StateChanged += WeakEventHandler.Build<AccountStateChangedEventArgs>(
                (_, _) => UserAccountStateChanged(),
                this,
                h => _accountManager.StateChanged -= h);

            _uploadsMigrationDataProvider.MigrationDataChanged += WeakEventHandler.Build(
                UploadsMigrationDataProvider_OnMigrationDataChanged,
                this,
                h => _uploadsMigrationDataProvider.MigrationDataChanged -= h);
        }

        private UploadManagementProjectViewModel MakeProjectViewModel(string name)
            => new() { Name = name, ContainsMigrationReadyContent = UserIsLoggedIn && _uploadsMigrationDataProvider.GetProjectContainsMigrationReadyContent(name) };

        public void UpdateProjectViewModels()
        {
            // Refresh the migration ready status
            foreach (var project in Projects)
                project.ContainsMigrationReadyContent = UserIsLoggedIn && _uploadsMigrationDataProvider.GetProjectContainsMigrationReadyContent(project.Name);

            RaisePropertyChanged(nameof(IsMigrationSuggested));
        }

        public void OnProjectsChanged(List<string> newProjects)
        {
            // Duplicates are removed first, so a repeated name does not add two rows.
            newProjects = newProjects.Distinct().ToList();
            
            var existingProjects = Projects.Select(x => x.Name);
            var projectsToRemove = existingProjects.Except(newProjects);
            // existingProjects and projectsToRemove are lazy queries over Projects. Materialising
            // with ToList before Remove and Add keeps Projects from being changed while they
            // enumerate it. Rows whose names remain are kept as they are, and new names are
            // appended.
            var projectsToAdd = newProjects.Except(existingProjects).ToList();

            Projects.Where(x => projectsToRemove.Contains(x.Name)).ToList().ForEach(p => Projects.Remove(p));
            projectsToAdd.ForEach(p => Projects.Add(MakeProjectViewModel(p)));
        }

        void UploadsMigrationDataProvider_OnMigrationDataChanged(object? sender, EventArgs e)
        {
            UpdateProjectViewModels();
        }

        void UserAccountStateChanged()
        {
            UpdateProjectViewModels();
            RaisePropertyChanged(nameof(UserIsLoggedIn));
            RaisePropertyChanged(nameof(IsLogInRequired));
            RaisePropertyChanged(nameof(IsMigrationSuggested));
        }
        
        /// <summary>
        /// Once dismissed, IsMigrationSuggested stays false for this instance, because nothing here
        /// sets the flag back to true.
        /// </summary>
        public void DismissMigrationSuggestion() => IsMigrationSuggested = false;
    }
}
