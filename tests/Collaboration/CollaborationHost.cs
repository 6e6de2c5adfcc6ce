using Eltador.BimTrackServer;
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.Collaboration;
using Eltador.ViewModels.Tests.Shared;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>
/// The example host's container over a fresh root folder, with the local BIM Track server that the
/// host starts for the BIM Track client: Jane Doe (Admin) and Rob Reader are members of one project
/// "Tower" in the hub "Acme".
/// </summary>
public sealed class CollaborationHost : TestHost
{
    public const string JaneEmail = "jane@example.com";
    public const string RobEmail = "rob@example.com";

    public CollaborationHost()
    {
        Server = Resolve<BimTrackServer.BimTrackServer>();
        JaneId = Server.AddUser("Jane", "Doe", JaneEmail);
        RobId = Server.AddUser("Rob", "Reader", RobEmail);
        HubId = Server.AddHub("Acme");
        ProjectIdValue = Server.AddProject(HubId, "Tower");
        Server.AddMember(HubId, ProjectIdValue, JaneId, BimTrackServerRole.Admin);
        Server.AddMember(HubId, ProjectIdValue, RobId, BimTrackServerRole.Reader);
        Server.SignInAs(JaneEmail);
    }

    public BimTrackServer.BimTrackServer Server { get; }
    public int JaneId { get; }
    public int RobId { get; }
    public string HubId { get; }
    public int ProjectIdValue { get; }
    public BimTrackProjectId Project => new(HubId, ProjectIdValue);

    public HostDispatcher Dispatcher => Resolve<HostDispatcher>();

    /// <summary>Opens a document in the CAD stand-in (unless it is open) and makes it the active one, as the CAD user does.</summary>
    public async Task<ICadDocument> OpenDocumentAsync(string name = "House.dwg")
    {
        var documents = Resolve<CadDocuments>();
        var path = Path.Combine(RootFolder, "Documents", name);
        var document = documents.GetAllDocuments().OfType<CadDocument>().FirstOrDefault(d => d.Filepath == path)
                       ?? await documents.OpenAsync(path);
        await documents.ActivateAsync(document);
        return document;
    }

    /// <summary>Starts the renderer stand-in with its camera at <paramref name="position"/> (identity orientation).</summary>
    public void StartRenderer(GlmSharp.vec3 position)
    {
        var instance = Resolve<Eltador.RendererApi.EltadorInstance>();
        instance.Start();
        using var scope = instance.BeginApiScope();
        Assert.True(scope.TryGetCameraApi(out var camera));
        var parameters = new Eltador.RendererApi.EltadorAPI.CameraParams { Position = position, Orientation = GlmSharp.quat.Identity };
        Assert.Equal(Eltador.RendererApi.EltadorResult.OK, camera.SetCamera(in parameters));
    }

    /// <summary>Signs in to BIM Track through the client's own OAuth provider.</summary>
    public Task SignInAsync() => Resolve<BimTrackOAuthProvider>().LoginAsync();
}
