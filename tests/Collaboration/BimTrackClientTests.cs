/*
 * Tests the BIM Track client against the local server that CollaborationHost seeds with one hub
 * and one project. Sign-in goes through the OAuth token endpoint, and the client then sends
 * bearer-authorized requests that the tests find in the server's request log. Token expiry and
 * sign-out are checked by the client before it sends anything. Project listing spans every hub the
 * user belongs to, and it keeps the results of healthy hubs when one hub fails. Viewpoints are
 * uploaded together with image bytes and read back.
 */
using System.Security.Authentication;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.BimTrack.DTOs;
using Eltador.ViewModels.Collaboration;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>Sign-in, project pick and the REST client against the local BIM Track server.</summary>
public sealed class BimTrackClientTests : IDisposable
{
    private readonly CollaborationHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SignsInToBimTrackAtTheLocalServerAndOut()
    {
        // The settings dialog is the first thing the container builds: the sign-in still goes to the local server.
        var settings = _host.Resolve<CollaborationSettingsViewModel>();
        await _host.OpenDocumentAsync();
        settings.IssuesSource = CollaborationIssuesSource.BimTrack;

        Assert.True(await settings.AuthenticateAsync(CancellationToken.None));
        Assert.True(settings.IsAuthenticated);
        // Log entries begin with method and path, followed by the auth scheme on authorized calls,
        // so an ordinal prefix match checks both.
        Assert.Contains(_host.Server.Requests, r => r.StartsWith("POST /connect/token ", StringComparison.Ordinal));
        Assert.Equal("Logged in as Jane Doe", await settings.AuthenticatedUserInfo);
        Assert.Contains(_host.Server.Requests, r => r.StartsWith("GET /bcf/2.1/current-user Bearer ", StringComparison.Ordinal));

        settings.RetractAuthentication();
        Assert.False(settings.IsAuthenticated);
        // After sign-out the client holds no token and refuses calls with AuthenticationException.
        await Assert.ThrowsAsync<AuthenticationException>(() => _host.Resolve<IBimTrackApiClient>().GetHubsAsync());
    }

    [Fact]
    public async Task RefusesAnExpiredTokenBeforeAnyRequest()
    {
        // A negative lifetime makes the issued token expired from the start.
        _host.Server.TokenLifetime = TimeSpan.FromMinutes(-5);
        await _host.SignInAsync();
        var before = _host.Server.Requests.Count;

        await Assert.ThrowsAsync<AuthenticationException>(() => _host.Resolve<IBimTrackApiClient>().GetHubsAsync());
        // The unchanged request count shows the expiry is detected on the client before any HTTP
        // call.
        Assert.Equal(before, _host.Server.Requests.Count);
    }

    [Fact]
    public async Task ListsTheProjectsOfEveryHubToPick()
    {
        // A second hub with one project where the user is an editor, so the listing must cover
        // both hubs.
        var second = _host.Server.AddHub("Beta");
        var secondProject = _host.Server.AddProject(second, "Annex");
        _host.Server.AddMember(second, secondProject, _host.JaneId, Eltador.BimTrackServer.BimTrackServerRole.Editor);
        await _host.SignInAsync();
        var select = _host.Resolve<ProjectSelectViewModel>();

        await select.RefreshProjectsAsync(CancellationToken.None);

        // Sorted by name because the order of hubs is not asserted.
        Assert.Equal(["Annex", "Tower"], select.Projects.Select(p => p.Project.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task ReportsTheFirstFailingHubAfterTheOthersAreListed()
    {
        var failing = _host.Server.AddHub("Broken");
        var brokenProject = _host.Server.AddProject(failing, "X");
        _host.Server.AddMember(failing, brokenProject, _host.JaneId, Eltador.BimTrackServer.BimTrackServerRole.Editor);
        // The server answers requests for this hub with an error carrying the message "boom".
        _host.Server.FailingHubs[failing] = "boom";
        await _host.SignInAsync();
        var select = _host.Resolve<ProjectSelectViewModel>();

        // The error reaches the caller as HttpRequestException with the server's message, yet the
        // healthy hub's project is still listed.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => select.RefreshProjectsAsync(CancellationToken.None));

        Assert.Equal("boom", error.Message);
        Assert.Equal("Tower", Assert.Single(select.Projects).Project.Name);
    }

    [Fact]
    public async Task UploadsAViewpointWithItsImage()
    {
        var issueId = _host.Server.AddIssue(_host.HubId, _host.ProjectIdValue, "Crack", _host.JaneId);
        await _host.SignInAsync();
        var client = _host.Resolve<IBimTrackApiClient>();
        // An arbitrary payload; the test only checks that it comes back byte for byte.
        var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };

        var viewpoint = await client.CreateViewpointAsync(_host.Project, issueId, new ViewpointInput
        {
            ViewType = ViewType.Perspectiveviewport,
            ViewName = "North",
            PerspectiveCamera = new PerspectiveCamera { CameraPosition = new Point3D { X = 1, Y = 2, Z = 3 }, FieldOfView = 60 },
        }, jpeg);

        Assert.Equal("North", viewpoint.ViewName);
        Assert.Equal(3f, viewpoint.PerspectiveCamera.CameraPosition.Z);
        Assert.Equal(jpeg, await client.GetViewpointImageBytesAsync(_host.Project, issueId, viewpoint.Id));
    }
}
