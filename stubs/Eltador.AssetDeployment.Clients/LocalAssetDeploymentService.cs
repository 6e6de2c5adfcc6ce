// Replacement for the asset deployment web service (server replacement): assets kept in a folder, their render data served over a small local HTTP server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eltador.AssetDeployment.Dtos.Assets;
using Eltador.AssetDeployment.Dtos.Legacy;
using Newtonsoft.Json;

namespace Eltador.AssetDeployment.Clients;

/// <summary>Where the replacement keeps its assets and on which address it serves them.</summary>
public sealed class AssetDeploymentOptions
{
    /// <summary>One folder per asset GUID with "asset.json" ({"State":"Active"}) and "renderdata.zip".</summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>Prefix the local server listens on, e.g. "http://localhost:30412/".</summary>
    public string BaseAddress { get; set; } = string.Empty;

    /// <summary>From ELTADOR_ASSETDEPLOYMENT_DIR and ELTADOR_ASSETDEPLOYMENT_URL; else a folder under the temp folder and localhost:30412.</summary>
    public static AssetDeploymentOptions FromEnvironment() => new()
    {
        DataDirectory = Environment.GetEnvironmentVariable("ELTADOR_ASSETDEPLOYMENT_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "EltadorAssetDeployment"),
        BaseAddress = Environment.GetEnvironmentVariable("ELTADOR_ASSETDEPLOYMENT_URL") is { Length: > 0 } url ? url : "http://localhost:30412/",
    };
}

public sealed class LocalAssetDeploymentService : IAssetRenderDataApiClient, IDisposable
{
    public const string AssetFileName = "asset.json";
    public const string RenderDataFileName = "renderdata.zip";

    private sealed class AssetFile
    {
        public AssetState State { get; set; } = AssetState.Active;
    }

    private readonly AssetDeploymentOptions _options;
    private readonly object _sync = new();
    private HttpListener? _listener;

    public LocalAssetDeploymentService(AssetDeploymentOptions options)
    {
        _options = options;
    }

    private string? _servedBaseAddress;

    /// <summary>The address the server serves on: the configured one, or, when another process already serves there, the same host on a free port.</summary>
    public string BaseAddress => _servedBaseAddress ?? (_options.BaseAddress.EndsWith('/') ? _options.BaseAddress : _options.BaseAddress + "/");

    public Task<IReadOnlyList<AssetRenderDataResponse>> FilterAsync(FilterMetadataRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureServerStarted();

        var results = new List<AssetRenderDataResponse>();
        if (!Directory.Exists(_options.DataDirectory))
        {
            return Task.FromResult<IReadOnlyList<AssetRenderDataResponse>>(results);
        }

        var requested = request.Guids is { Length: > 0 } ? request.Guids.ToHashSet() : null;
        foreach (var directory in Directory.EnumerateDirectories(_options.DataDirectory))
        {
            if (!Guid.TryParse(Path.GetFileName(directory), out var id) || (requested != null && !requested.Contains(id)))
            {
                continue;
            }

            var assetFilePath = Path.Combine(directory, AssetFileName);
            var asset = File.Exists(assetFilePath) ? JsonConvert.DeserializeObject<AssetFile>(File.ReadAllText(assetFilePath)) ?? new AssetFile() : new AssetFile();
            if (request.State != null && !request.State.Values.Contains(asset.State))
            {
                continue;
            }

            if (File.Exists(Path.Combine(directory, RenderDataFileName)))
            {
                results.Add(new AssetRenderDataResponse { Guid = id, State = asset.State, RenderDataUrl = $"{BaseAddress}renderdata/{id}" });
            }
        }

        return Task.FromResult<IReadOnlyList<AssetRenderDataResponse>>(results);
    }

    private void EnsureServerStarted()
    {
        lock (_sync)
        {
            if (_listener != null)
            {
                return;
            }

            HttpListener listener;
            try
            {
                listener = StartListener(BaseAddress);
            }
            catch (HttpListenerException)
            {
                // The configured port is taken (e.g. by another instance of the host): serve on a free port of the same host.
                var configured = new Uri(BaseAddress);
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener = StartListener(new UriBuilder(configured) { Port = port }.Uri.AbsoluteUri);
            }

            _servedBaseAddress = listener.Prefixes.Single();
            _listener = listener;
            _ = Task.Run(() => ServeAsync(listener));
        }
    }

    private static HttpListener StartListener(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch
        {
            listener.Close();
            throw;
        }

        return listener;
    }

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            try
            {
                var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
                if (context.Request.HttpMethod == "GET" && segments.Length == 2 && segments[0] == "renderdata" && Guid.TryParse(segments[1], out var id)
                    && Path.Combine(_options.DataDirectory, id.ToString(), RenderDataFileName) is var path && File.Exists(path))
                {
                    context.Response.ContentType = "application/zip";
                    await using var file = File.OpenRead(path);
                    context.Response.ContentLength64 = file.Length;
                    await file.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
                }
                else
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _listener?.Close();
            _listener = null;
        }
    }
}

/// <summary>Registers the asset deployment replacements: the render-data service and the (refusing) access-code service.</summary>
public class AssetDeploymentModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        Autofac.RegistrationExtensions.Register(builder, c => new LocalAssetDeploymentService(Autofac.ResolutionExtensions.ResolveOptional<AssetDeploymentOptions>(c) ?? AssetDeploymentOptions.FromEnvironment()))
            .As<IAssetRenderDataApiClient>().SingleInstance();
        Autofac.RegistrationExtensions.RegisterType<Eltador.AssetDeployment2.Client.RefusingAccessCodeApiClient>(builder)
            .As<Eltador.AssetDeployment2.Client.IAccessCodeApiClient>().SingleInstance();
    }
}
