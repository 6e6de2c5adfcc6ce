/*
 * Tests issues embedded in the CAD document through the collaboration panel: creating, editing,
 * deleting, exporting to BCF and importing them back. Most tests reload through the panel
 * afterwards to show that the change was persisted in the document's embedded data. Panel calls
 * are wrapped in Dispatcher.RunAsync so they run on the host dispatcher. Deleted issue ids are not
 * reused. An older stored issue list is repaired, renumbered and replaced when the panel loads.
 */
using Eltador.Cad.Documents;
using Eltador.ViewModels.Collaboration;
using Eltador.ViewModels.Collaboration.Bcf;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>The document's own (embedded) issues, stored in the CAD stand-in's embedded data.</summary>
public sealed class EmbeddedIssuesTests : IDisposable
{
    private readonly CollaborationHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Opens the document, puts the renderer camera at (0, 1, 5) and applies the username. It then
    /// starts loading issues and awaits panel.Issues so that loading has finished before the test
    /// uses the panel.
    /// </summary>
    private async Task<CollaborationPanelViewModel> OpenPanelAsync(string username = "ann")
    {
        await _host.OpenDocumentAsync("House.dwg");
        _host.StartRenderer(new GlmSharp.vec3(0, 1, 5));
        return await _host.Dispatcher.RunAsync(async () =>
        {
            var settings = _host.Resolve<CollaborationSettingsViewModel>();
            settings.Username = username;
            settings.ApplySettings();
            var panel = _host.Resolve<CollaborationPanelViewModel>();
            panel.BeginLoadIssues(CollaborationPanelViewModel.DefaultSortDescription);
            await panel.Issues;
            return panel;
        });
    }

    /// <summary>
    /// Creates a draft issue, sets its title and commits it with the panel's user data; a null
    /// comment is passed through with the null-forgiving operator.
    /// </summary>
    private Task<ICollaborationIssue> CreateAsync(CollaborationPanelViewModel panel, string title, string? comment = null)
        => _host.Dispatcher.RunAsync(async () =>
        {
            var issue = await panel.CreateNewIssueAsync();
            issue.Title = title;
            return await panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = issue, Username = panel.GetUserData(), Comment = comment! });
        });

    /// <summary>
    /// BeginLoadIssues restarts loading, and ToList copies the result so the returned list stays
    /// fixed for the caller.
    /// </summary>
    private Task<IReadOnlyList<ICollaborationIssue>> ReloadAsync(CollaborationPanelViewModel panel)
        => _host.Dispatcher.RunAsync<IReadOnlyList<ICollaborationIssue>>(async () =>
        {
            panel.BeginLoadIssues(CollaborationPanelViewModel.DefaultSortDescription);
            return (await panel.Issues).ToList();
        });

    [Fact]
    public async Task StoresTheUserNameOfTheDocument()
    {
        await _host.OpenDocumentAsync("House.dwg");
        var settings = _host.Resolve<CollaborationSettingsViewModel>();
        // A username of only whitespace fails validation.
        settings.Username = " ";
        Assert.False(settings.IsValid);

        settings.Username = "ann";
        Assert.True(settings.IsValid);
        settings.ApplySettings();

        Assert.Equal("ann", _host.Resolve<ICollaborationSettingsProvider>().Username);
        // The username is persisted to a JSON file under the App folder whose path contains
        // Settings/Collaboration; Single fails if there is more than one.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(_host.RootFolder, "App"), "*.json", SearchOption.AllDirectories),
            f => f.Contains(Path.Combine("Settings", "Collaboration")));
        Assert.Contains("\"ann\"", File.ReadAllText(file));
    }

    [Fact]
    public async Task CreatesAnIssueAtTheCameraAndKeepsItAfterAReload()
    {
        var panel = await OpenPanelAsync();

        var saved = await CreateAsync(panel, "Crack", "see wall");

        // The first issue in a fresh document gets id 1.
        Assert.Equal(1, saved.Id);
        Assert.Equal("ann", saved.Author);
        // The default viewport is taken from the renderer camera set in OpenPanelAsync.
        Assert.Equal(new GlmSharp.vec3(0, 1, 5), saved.DefaultViewport.CameraPosition);
        Assert.Equal(saved.DefaultViewport.CameraPosition, saved.DefaultViewport.Position);
        var reloaded = Assert.Single(await ReloadAsync(panel));
        Assert.Equal("Crack", reloaded.Title);
        // A new issue starts in the state named "New".
        Assert.Equal("New", reloaded.State.Name);
        Assert.Equal("see wall", Assert.Single(reloaded.Comments).Text);
    }

    [Fact]
    public async Task RefusesAnIssueWithoutTitle()
    {
        var panel = await OpenPanelAsync();

        // An empty title is rejected with ArgumentException and nothing is stored, so with no
        // issues the export stays disabled.
        await Assert.ThrowsAsync<ArgumentException>(() => CreateAsync(panel, ""));
        Assert.Empty(await ReloadAsync(panel));
        Assert.False(panel.CanExportAllIssuesToBcf.IsValid);
    }

    [Fact]
    public async Task EditsAnIssueAndCommentsOnIt()
    {
        var panel = await OpenPanelAsync();
        var saved = await CreateAsync(panel, "Crack");
        // Editor view models come from a container factory that takes the issue and the panel's
        // provider, validator and snapshot data.
        var editorFactory = _host.Resolve<Func<ICollaborationIssue, ICollaborationIssuesProvider, ICollaborationIssueValidator, ICollaborationSnapshotData, CollaborationIssueViewModel>>();

        await _host.Dispatcher.RunAsync(async () =>
        {
            var editor = editorFactory((await panel.Issues).Single(), panel.IssuesProvider, panel.IssueValidator, panel.CollaborationSnapshotData);
            // An empty title makes the editor invalid; restoring the title and changing the
            // description then leaves unsaved changes.
            editor.Issue.Title = "";
            Assert.False(editor.IsValid);
            editor.Issue.Title = "Crack";
            editor.Issue.Description = "in the north wall";
            Assert.True(editor.UnsavedChanges);
            await panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = editor.Issue, Username = panel.GetUserData(), Comment = "ok" });
            var listed = (await panel.Issues).Single();
            // A commit without Username is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = listed }));
        });

        var reloaded = Assert.Single(await ReloadAsync(panel));
        Assert.Equal("in the north wall", reloaded.Description);
        var comment = Assert.Single(reloaded.Comments);
        // The comment given at commit time is stored with the committing username.
        Assert.Equal(("ok", "ann"), (comment.Text, comment.Author));
    }

    [Fact]
    public async Task DeletesAnIssueAndNeverReusesItsId()
    {
        var panel = await OpenPanelAsync();
        var first = await CreateAsync(panel, "One");
        await CreateAsync(panel, "Two");

        await _host.Dispatcher.RunAsync(async () =>
        {
            // The deletion check and the delete both run on the dispatcher.
            Assert.True(panel.IssuesProvider.CanDeleteIssue(first));
            await panel.DeleteIssueAsync(first);
        });

        // Both the panel's current list and a fresh reload show only "Two".
        Assert.Equal(["Two"], (await panel.Issues).Select(i => i.Title));
        Assert.Equal(["Two"], (await ReloadAsync(panel)).Select(i => i.Title));
        // After ids 1 and 2 and the deletion of 1, the next issue still gets 3.
        Assert.Equal(3, (await CreateAsync(panel, "Three")).Id);
    }

    [Fact]
    public async Task ReloadsWhenAnotherUserRemovesAnIssueFromTheDocument()
    {
        var panel = await OpenPanelAsync();
        await CreateAsync(panel, "One");
        await CreateAsync(panel, "Two");
        var reloaded = false;
        // IssuesLoaded shows whether the panel reloaded on its own, without a call from the test.
        panel.IssuesLoaded += (_, _) => reloaded = true;

        // As when a colleague's changes reach the document: the stored object of "Two" goes away.
        var document = await _host.OpenDocumentAsync("House.dwg");
        var storage = _host.Resolve<Eltador.Cad.EmbeddedData.ICadEmbeddedData>().CollaborationIssues;
        // The stored object of "Two" is found by looking for its quoted title in the serialized
        // data.
        var two = storage.GetAllStoredData(document).Single(d => d.Data.Contains("\"Two\""));
        // Deleting through the embedded data API rather than the panel gives an outside change
        // that the panel must notice.
        await storage.ExecuteOperationsAsync(document, new Eltador.Cad.EmbeddedData.DeleteEmbeddedDataOperation { Identifier = two.Identifier });

        await CollaborationHost.WaitUntilAsync(() => reloaded, "a reload of the issues");
        Assert.Equal(["One"], (await panel.Issues).Select(i => i.Title));
    }

    [Fact]
    public async Task ExportsIssuesToBcfAndImportsThemBack()
    {
        var panel = await OpenPanelAsync();
        await CreateAsync(panel, "One", "first");
        await CreateAsync(panel, "Two");
        var file = Path.Combine(_host.RootFolder, "issues.bcfzip");
        var bcf = _host.Resolve<BcfImporterExporter>();

        Assert.True(panel.CanExportAllIssuesToBcf.IsValid);
        // The export callback receives the issues and the provider, and it returns true to report
        // success.
        await panel.ExportAllIssuesToBcfAsync(async (issues, provider) =>
        {
            await bcf.ExportAsync(issues, provider, "House", file);
            return true;
        });
        // A BCF zip holds one project.bcfp and one markup.bcf per topic, so two issues give two
        // markups.
        using (var zip = System.IO.Compression.ZipFile.OpenRead(file))
        {
            Assert.Contains(zip.Entries, e => e.FullName == "project.bcfp");
            Assert.Equal(2, zip.Entries.Count(e => e.Name == "markup.bcf"));
        }

        BcfImportResult? result = null;
        // The import callback returns whether BcfImporterExporter reported Success, and it keeps
        // the result for the asserts.
        var imported = await _host.Dispatcher.RunAsync(() => panel.ImportIssuesFromBcfAsync(async provider =>
        {
            result = await bcf.ImportAsync(provider, "House", file);
            return result.State == BcfImportStates.Success;
        }, () => Task.CompletedTask));

        Assert.True(imported);
        var issues = await ReloadAsync(panel);
        // The import keeps ids 1 and 2 and the first issue's comment.
        Assert.Equal([(1, "One"), (2, "Two")], issues.Select(i => (i.Id, i.Title)).OrderBy(x => x.Id));
        Assert.Equal("first", Assert.Single(issues.Single(i => i.Id == 1).Comments).Text);
    }

    [Fact]
    public async Task RefusesABcfFileOfAnotherProjectAndKeepsTheIssues()
    {
        var panel = await OpenPanelAsync();
        await CreateAsync(panel, "One");
        var file = Path.Combine(_host.RootFolder, "issues.bcfzip");
        var bcf = _host.Resolve<BcfImporterExporter>();
        await panel.ExportAllIssuesToBcfAsync(async (issues, provider) =>
        {
            // Exported under project name "Office" while the import expects "House", so the import
            // must be refused.
            await bcf.ExportAsync(issues, provider, "Office", file);
            return true;
        });

        BcfImportResult? result = null;
        var imported = await _host.Dispatcher.RunAsync(() => panel.ImportIssuesFromBcfAsync(async provider =>
        {
            result = await bcf.ImportAsync(provider, "House", file);
            return result.State == BcfImportStates.Success;
        }, () => Task.CompletedTask));

        Assert.False(imported);
        // The refusal reports InvalidProjectname with the file's project name, and the existing
        // issue stays.
        Assert.Equal(BcfImportStates.InvalidProjectname, result!.State);
        Assert.Equal("Office", result.BcfProjectName);
        Assert.Equal(["One"], (await ReloadAsync(panel)).Select(i => i.Title));
    }

    [Fact]
    public async Task RepairsAndRenumbersAnOldIssueListOfTheDocument()
    {
        var document = await _host.OpenDocumentAsync("House.dwg");
        // The legacy payload has MaxId 9 and holds issues numbered 9 and 5. Both issues share one
        // ExternalGuid, and one of them has no Author.
        var guid = "5d4c0f4f-c5a3-4291-88d5-64a8e648f147";
        var legacy = $$$"""
            {"Name":"EmbeddedIssuesData","Payload":{"FormatVersion":1,"MaxId":9,
             "Issues":[{"Id":9,"Author":"bob","ExternalGuid":"{{{guid}}}","State":2,"Title":"Later","CreationDate":"2026-01-02T00:00:00+00:00","LastModified":"2026-01-02T00:00:00+00:00"},
                       {"Id":5,"ExternalGuid":"{{{guid}}}","State":0,"Title":"Earlier","CreationDate":"2026-01-01T00:00:00+00:00","LastModified":"2026-01-01T00:00:00+00:00"}],
             "States":[{"Id":0,"Name":"New","Color":"#FFFF7800"},{"Id":1,"Name":"Open","Color":"#FFDBD657"},{"Id":2,"Name":"Done","Color":"#FF27A764"},{"Id":3,"Name":"Removed","Color":"#FFEF3604"}]}}
            """;
        var storage = _host.Resolve<Eltador.Cad.EmbeddedData.ICadEmbeddedData>().CollaborationIssues;
        // A fixed identifier lets the test check afterwards that the legacy object was removed.
        var legacyId = new Eltador.Cad.EmbeddedData.DataObjectIdentifier(new Guid("24FE920A-D560-4324-810A-C3DFF3315AAE"));
        await storage.ExecuteOperationsAsync(document, new Eltador.Cad.EmbeddedData.SetEmbeddedDataOperation
        {
            DataObject = new Eltador.Cad.EmbeddedData.DataObject(legacyId, legacy),
        });

        // Opening the panel loads and migrates the legacy list.
        var panel = await OpenPanelAsync();
        var issues = (await panel.Issues).OrderBy(i => i.Id).ToList();

        // Renumbered by creation date, so the earlier issue gets 1 and the later one 2; state 0
        // maps to New and state 2 to Done.
        Assert.Equal([(1, "Earlier", "New"), (2, "Later", "Done")], issues.Select(i => (i.Id, i.Title, i.State.Name)));
        // A missing author becomes the default value of the collaboration username setting.
        Assert.Equal(new Eltador.EltadorSettings.Setting.CollaborationUsername().DefaultValue, issues[0].Author);
        // The shared ExternalGuid is made unique per issue.
        Assert.NotEqual(issues[0].ExternalGuid, issues[1].ExternalGuid);
        Assert.Equal([0, 1, 2, 3], panel.States.Select(s => s.Id));
        // The legacy object is removed, yet a reload still yields two issues, so the migrated list
        // was stored under another object.
        Assert.Null(storage.GetStoredData(document, legacyId));
        Assert.Equal(2, (await ReloadAsync(panel)).Count);
    }
}
