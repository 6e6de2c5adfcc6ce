/*
 * Runs the collaboration panel against the host's local BIM Track server. OpenPanelAsync
 * authenticates, picks the server's only project, applies the settings and loads the issues, all
 * inside Dispatcher.RunAsync so the view models are used on the UI thread. Tests add issues
 * directly on the server, act through the panel or an issue editor, then check the server's stored
 * issues, comments and request log. Signing in as RobEmail gives a reader whose create and archive
 * attempts throw UnauthorizedAccessException. With no picked project the panel falls back to
 * FallbackCollaborationIssuesProvider, and before sign-in no issues load.
 */
using Eltador.ViewModels.Collaboration;
using Eltador.ViewModels.Collaboration.BimTrack;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>The BIM Track source: the panel and its editor against the local BIM Track server.</summary>
public sealed class BimTrackIssuesTests : IDisposable
{
    private readonly CollaborationHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Signs in, picks the project in the settings dialog and applies it, then loads the panel on the UI thread.</summary>
    private async Task<CollaborationPanelViewModel> OpenPanelAsync()
    {
        await _host.OpenDocumentAsync();
        // The camera at (0, 1, 5) is what the viewpoint checks in
        // CreatesAnIssueWithItsViewpointAndComment expect to see after conversion.
        _host.StartRenderer(new GlmSharp.vec3(0, 1, 5));
        return await _host.Dispatcher.RunAsync(async () =>
        {
            var settings = _host.Resolve<CollaborationSettingsViewModel>();
            // The source is chosen before authenticating, so the sign-in is for BIM Track.
            settings.IssuesSource = CollaborationIssuesSource.BimTrack;
            await settings.AuthenticateAsync(CancellationToken.None);
            var select = _host.Resolve<ProjectSelectViewModel>();
            await select.RefreshProjectsAsync(CancellationToken.None);
            // Single() requires the server to list exactly one project. The settings must be valid
            // before ApplySettings.
            settings.ProjectSelectViewModel.SelectedProject = select.Projects.Single();
            Assert.True(settings.IsValid);
            settings.ApplySettings();

            var panel = _host.Resolve<CollaborationPanelViewModel>();
            // BeginLoadIssues starts the load; panel.Issues is the task the test awaits for the
            // result.
            panel.BeginLoadIssues(CollaborationPanelViewModel.DefaultSortDescription);
            await panel.Issues;
            Assert.Null(panel.LoadError);
            return panel;
        });
    }

    [Fact]
    public async Task ShowsEveryPageOfTheProjectsIssues()
    {
        // Twenty-five issues are seeded, and their server ids are kept in creation order.
        var ids = Enumerable.Range(1, 25).Select(i => _host.Server.AddIssue(_host.HubId, _host.ProjectIdValue, "Issue " + i, _host.JaneId)).ToList();

        var panel = await OpenPanelAsync();
        var issues = await panel.Issues;
        // The collection count is read on the dispatcher and polled until all 25 issues are there.
        await CollaborationHost.WaitUntilAsync(() => _host.Dispatcher.Invoke(() => issues.Count) == 25);

        var seventh = (BimTrackIssue)_host.Dispatcher.Invoke(() => issues.Single(i => i.Title == "Issue 7"));
        // Id is the panel's issue number (7 for "Issue 7"), while BimTrackId is the server id
        // returned for the seventh add.
        Assert.Equal(7, seventh.Id);
        Assert.Equal(ids[6], seventh.BimTrackId);
        Assert.Equal(["New", "Done"], panel.States.Select(s => s.Name));
    }

    [Fact]
    public async Task CreatesAnIssueWithItsViewpointAndComment()
    {
        var panel = await OpenPanelAsync();

        var saved = await _host.Dispatcher.RunAsync(async () =>
        {
            // A new issue gets a title and a screenshot in its default viewport, then is committed
            // with a comment.
            var issue = await panel.CreateNewIssueAsync();
            issue.Title = "Crack";
            await panel.CreateViewportScreenshotAsync(((BimTrackIssue)issue).DefaultViewport);
            return await panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = issue, Username = panel.GetUserData(), Comment = "see wall" });
        });

        var bimTrackIssue = (BimTrackIssue)saved;
        var stored = _host.Server.GetIssue(_host.HubId, _host.ProjectIdValue, bimTrackIssue.BimTrackId)!;
        Assert.Equal("Crack", (string?)stored["Title"]);
        // As the project's first issue it gets number 1 and the "New" status.
        Assert.Equal(1, (int)stored["Number"]!);
        Assert.Equal("New", (string?)stored["Status"]?["Name"]);
        var viewpoint = Assert.Single(stored["Viewpoints"]!);
        Assert.Equal("Perspective", (string?)viewpoint["ViewType"]);
        // Renderer (x, y, z) is BIM Track (x, -z, y).
        Assert.Equal(-5f, (float)viewpoint["PerspectiveCamera"]!["CameraPosition"]!["Y"]!, 3);
        // The camera's renderer z of 5 becomes BIM Track Y = -5, and its y of 1 becomes Z = 1.
        Assert.Equal(1f, (float)viewpoint["PerspectiveCamera"]!["CameraPosition"]!["Z"]!, 3);
        Assert.NotNull(viewpoint["Image"]);
        Assert.Equal("see wall", (string?)Assert.Single(_host.Server.GetComments(_host.HubId, _host.ProjectIdValue, bimTrackIssue.BimTrackId))["Comment"]);
        // The saved issue also appears in the panel's issue list.
        Assert.Contains(saved, await panel.Issues);
    }

    [Fact]
    public async Task ReaderCannotCreateIssues()
    {
        // The reader is signed in before the panel opens, so every request runs as that user.
        _host.Server.SignInAs(CollaborationHost.RobEmail);
        var panel = await OpenPanelAsync();

        await _host.Dispatcher.RunAsync(async () =>
        {
            var issue = await panel.CreateNewIssueAsync();
            issue.Title = "Crack";
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = issue, Username = panel.GetUserData() }));
        });
        // The request log holds no POST to the issues endpoint, so the refused commit never sent a
        // create request.
        Assert.DoesNotContain(_host.Server.Requests, r => r.StartsWith("POST", StringComparison.Ordinal) && r.Contains("/issues "));
    }

    [Fact]
    public async Task EditsAnIssueAndCommentsOnIt()
    {
        var id = _host.Server.AddIssue(_host.HubId, _host.ProjectIdValue, "Leak", _host.JaneId);
        var panel = await OpenPanelAsync();
        // The editor comes from the container as a factory, and is fed the panel's provider,
        // validator and snapshot data.
        var editorFactory = _host.Resolve<Func<ICollaborationIssue, ICollaborationIssuesProvider, ICollaborationIssueValidator, ICollaborationSnapshotData, CollaborationIssueViewModel>>();

        await _host.Dispatcher.RunAsync(async () =>
        {
            var listed = (await panel.Issues).Single();
            var editor = editorFactory(listed, panel.IssuesProvider, panel.IssueValidator, panel.CollaborationSnapshotData);
            editor.Issue.Description = "Water under the sink";
            editor.CommentInputText = "ok";
            // A changed description plus comment text count as unsaved changes, and the editor
            // still validates.
            Assert.True(editor.UnsavedChanges);
            Assert.True(editor.IsValid);

            await panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = editor.Issue, Username = panel.GetUserData(), Comment = editor.CommentInputText });
        });

        Assert.Equal("Water under the sink", (string?)_host.Server.GetIssue(_host.HubId, _host.ProjectIdValue, id)!["Description"]);
        Assert.Equal("ok", (string?)Assert.Single(_host.Server.GetComments(_host.HubId, _host.ProjectIdValue, id))["Comment"]);
        // The panel's list reflects the new description after the commit.
        Assert.Equal("Water under the sink", (await panel.Issues).Single().Description);
    }

    [Fact]
    public async Task AdminArchivesAnIssueAndRestoresIt()
    {
        var id = _host.Server.AddIssue(_host.HubId, _host.ProjectIdValue, "Leak", _host.JaneId);
        var panel = await OpenPanelAsync();

        await _host.Dispatcher.RunAsync(async () =>
        {
            var issue = (IArchivableCollaborationIssue)(await panel.Issues).Single();
            // The toggled issue returned is the very object now in the panel's list.
            var archived = await panel.ToggleArchiveIssueAsync(issue);
            Assert.True(archived.IsArchived);
            Assert.Same(archived, (await panel.Issues).Single());
            // Archiving sends a PATCH to the issue under issues. Restoring sends a PATCH under
            // archivedissues.
            Assert.Contains(_host.Server.Requests, r => r.StartsWith($"PATCH /v3/hubs/{_host.HubId}/projects/{_host.ProjectIdValue}/issues/{id} ", StringComparison.Ordinal));

            var restored = await panel.ToggleArchiveIssueAsync(archived);
            Assert.False(restored.IsArchived);
        });
        Assert.Contains(_host.Server.Requests, r => r.StartsWith($"PATCH /v3/hubs/{_host.HubId}/projects/{_host.ProjectIdValue}/archivedissues/{id} ", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ReaderCannotArchive()
    {
        _host.Server.AddIssue(_host.HubId, _host.ProjectIdValue, "Leak", _host.JaneId);
        _host.Server.SignInAs(CollaborationHost.RobEmail);
        var panel = await OpenPanelAsync();

        await _host.Dispatcher.RunAsync(async () =>
        {
            var issue = (IArchivableCollaborationIssue)(await panel.Issues).Single();
            var provider = (BimTrackIssuesProvider)panel.IssuesProvider;
            // For a reader, both the archive and delete checks are false, and toggling archive
            // throws.
            Assert.False(provider.CanArchiveIssue(issue));
            Assert.False(provider.CanDeleteIssue(issue));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => panel.ToggleArchiveIssueAsync(issue));
        });
    }

    [Fact]
    public async Task FallsBackWhenNoProjectIsPicked()
    {
        await _host.OpenDocumentAsync();
        // Signing in without choosing a project leaves the BIM Track source with no project.
        await _host.SignInAsync();

        var panel = await _host.Dispatcher.RunAsync(async () =>
        {
            _host.Resolve<ICollaborationSettingsProvider>().DocumentIssuesSource = CollaborationIssuesSource.BimTrack;
            var panel = _host.Resolve<CollaborationPanelViewModel>();
            panel.BeginLoadIssues(CollaborationPanelViewModel.DefaultSortDescription);
            await panel.Issues;
            return panel;
        });

        // The panel swaps in the fallback provider, records the invalid-project error as the inner
        // exception of LoadError, and yields no issues.
        Assert.IsType<FallbackCollaborationIssuesProvider>(panel.IssuesProvider);
        Assert.IsType<BimTrackInvalidProjectException>(panel.LoadError.InnerException);
        Assert.Empty(await panel.Issues);
    }

    [Fact]
    public async Task DoesNotLoadBeforeSigningIn()
    {
        _host.Server.AddIssue(_host.HubId, _host.ProjectIdValue, "Leak", _host.JaneId);
        await _host.OpenDocumentAsync();

        var panel = await _host.Dispatcher.RunAsync(async () =>
        {
            var settings = _host.Resolve<ICollaborationSettingsProvider>();
            settings.DocumentIssuesSource = CollaborationIssuesSource.BimTrack;
            // A project is set, but no sign-in has happened.
            settings.BimTrackProject = _host.Project;
            var panel = _host.Resolve<CollaborationPanelViewModel>();
            panel.BeginLoadIssues(CollaborationPanelViewModel.DefaultSortDescription);
            await panel.Issues;
            return panel;
        });

        // The panel stays unauthenticated, marks the issues as not loaded and returns an empty
        // list, although the server holds one issue.
        Assert.False(panel.Authenticator.IsAuthenticated);
        Assert.False(panel.AreIssuesLoaded);
        Assert.Empty(await panel.Issues);
    }
}
