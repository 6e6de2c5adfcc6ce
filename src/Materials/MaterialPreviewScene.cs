/*
 * Renders a single material on a sphere in a headless renderer instance and returns the captured
 * frame as a bitmap. StartNew validates the size, creates the renderer instance and starts it on a
 * thread-pool task that runs startup console commands and places the camera; every capture waits
 * for that task first. Each capture takes a one-slot semaphore, gives the material to the scene's
 * only child item, pushes resolution, console and camera settings, reuses or replaces a
 * host-memory buffer sized to the render, and awaits a completion callback from the renderer.
 * Disposal cancels pending captures, then takes the same semaphore, so the renderer and buffer are
 * not torn down mid-capture. The child item builds its sphere geometry once, from a gzipped
 * embedded glTF binary, and pairs it with whichever material is set.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Eltador.EltadorSettings;
using Eltador.RendererApi;
using Eltador.SceneModel;
using glTFLoader;
using GlmSharp;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using BufferView = glTFLoader.Schema.BufferView;
using Gltf = glTFLoader.Schema.Gltf;
using Material = Eltador.SceneModel.Material;
using MeshPrimitive = glTFLoader.Schema.MeshPrimitive;

namespace Eltador.ViewModels.Materials;

/// <summary>
/// Temporary scene for previewing a single <see cref="Material"/> on a sphere with a dome light.
/// Threading and IDisposable:
/// Creation does not modify the instance.
/// Properties and <see cref="GenerateMaterialPreviewAsync"/> can be called from any thread.
/// <see cref="DisposeAsync"/> can be called from any thread unless it may be waiting for another thread's continuation.
/// Events can be raised at will on any thread.
/// </summary>
public class MaterialPreviewScene : Scene, IMaterialPreviewScene
{
    /// <summary>
    /// The minimum width or height of <see cref="RenderSize"/>.
    /// </summary>
    public const uint ResolutionMinimumSize = 512;

    /// <summary>
    /// The maximum width or height of <see cref="RenderSize"/>.
    /// </summary>
    public const uint ResolutionMaximumSize = 8192;

    /// <summary>
    /// One-slot lock that serialises captures with each other and with disposal; both hold it while
    /// they touch the renderer and _hostMemory.
    /// </summary>
    private readonly SemaphoreSlim _renderSemaphore = new(1, 1);
    private readonly EltadorInstance _eltador;
    /// <summary>
    /// Task from StartRenderer; awaited at the start of each capture so commands are not sent to a
    /// renderer that is still starting.
    /// </summary>
    private readonly Task _eltadorLoadTask;
    /// <summary>
    /// Cancelled first during disposal and linked into each capture's token, so captures waiting on
    /// the load task or the semaphore stop early.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly ILogger _logger;
    /// <summary>
    /// Pixel buffer the renderer writes captures into; null until the first capture, replaced when
    /// the size changes, released on disposal, and only touched while _renderSemaphore is held.
    /// </summary>
    private LayeredHostMemory? _hostMemory;

    /// <summary>
    /// The scene's only child; its Material decides what the sphere shows.
    /// </summary>
    private MaterialPreviewItem Item { get; }

    private ivec2 _renderSize;
    /// <summary>
    /// How many pixels should be rendered.
    /// Can be changed when not rendering.
    /// </summary>
    public ivec2 RenderSize
    {
        get => _renderSize;
        set
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            // Validated before SetProperty, so an out-of-range size is never stored or announced
            // as a change.
            ValidateRenderSize(value);
            SetProperty(ref _renderSize, value);
        }
    }

    /// <summary>
    /// Validates a possible <see cref="RenderSize"/> value.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> is out of range of <see cref="RenderSize"/>.</exception>
    public static void ValidateRenderSize(ivec2 value, [CallerArgumentExpression(nameof(value))] string argumentName = "")
    {
        // Each axis is checked on its own, so 600x400 fails because y is below 512, and 9000x1024
        // fails the maximum. The int components are compared as long against the uint constants,
        // so negative values fail the minimum check.
        if (value.x < ResolutionMinimumSize || value.y < ResolutionMinimumSize)
            throw new ArgumentOutOfRangeException(argumentName, $"Renderer resolution must be at least {ResolutionMinimumSize}x{ResolutionMinimumSize}");
        if (value.x > ResolutionMaximumSize || value.y > ResolutionMaximumSize)
            throw new ArgumentOutOfRangeException(argumentName, $"Renderer resolution cannot be greater than {ResolutionMaximumSize}x{ResolutionMaximumSize}");
    }

    private IReadOnlyCollection<IRendererSetting>? _settings;

    /// <summary>
    /// Read once at the start of each capture, so a change affects only captures that start
    /// afterwards.
    /// </summary>
    public IReadOnlyCollection<IRendererSetting>? Settings
    {
        get => _settings;
        set
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            SetProperty(ref _settings, value);
        }
    }


    /// <summary>
    /// Turns on the scene rendering.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="renderSize"/> is out of range of <see cref="RenderSize"/>.</exception>
    public static MaterialPreviewScene StartNew(ivec2 renderSize, IRendererLogger rendererLogger, ILogger sceneLogger)
    {
        // Checked before the renderer instance is created, so a bad size throws without starting
        // anything.
        ValidateRenderSize(renderSize);

        EltadorInstance eltador = new(EltadorNativeApi.DefaultInterface, rendererLogger);
        // Startup runs on the thread pool, so StartNew returns at once; a startup failure surfaces
        // when a capture awaits the load task.
        return new MaterialPreviewScene(eltador, Task.Run(() => StartRenderer(renderSize, eltador)), renderSize, sceneLogger);
    }

    private static void StartRenderer(ivec2 renderSize, EltadorInstance instance)
    {
        // Initialize the renderer in a headless scene
        string rendererResolution = $"{renderSize.x} {renderSize.y}";
        // Rendering and capture resolution get the same value so the captured frame has the
        // RenderSize dimensions; each capture resends both commands because RenderSize can change
        // after startup.
        instance.StartHeadless(new StartupParameters
        {
            PreInitCommands =
            [
                $"r_renderingResolution {rendererResolution}",
                $"r_captureResolution {rendererResolution}",
                "sys_spec 1",
                "g_sunvec -0.31 0.5 0.8",
                "showIcons 0",
                "r_whiteBackground 1",
                "r_bloomIntensity 0",
                "r_motionBlur 0",
                "r_lensFlare 0",
                "r_fog 0",
                "r_horizonPlate 0",
                "r_rtSunDenoise 0",
                "r_hwrt 0", // "Use Direct X raytracing"
                "r_dlss 0", // this uses motion vector data and does not work on this temporary scene
                "r_rtSunShadows 0",
                "r_restir 0",
                "r_exposureAdaptionSpeed 100",
                "r_fsr 0",
                "r_restir 0",
                "m_loadTexturesAsync 0",
                "r_grass 0",
            ]
        });

        using IEltadorApiScope scope = instance.BeginApiScope();
        // The camera is placed only when the camera API is available; otherwise startup finishes
        // with the renderer's default camera.
        if (scope.TryGetCameraApi(out IEltadorCameraApi? cameraApi))
        {
            EltadorAPI.CameraParams cameraParams = new();
            cameraParams.SetFov(45);
            cameraParams.SetFovType(EltadorAPI.FovType.Vertical);
            cameraParams.Position = new vec3(0, 0, 2.1f);
            cameraApi.SetCamera(in cameraParams, CameraTransitionFlags.Instant);
        }
    }

    /// <param name="eltadorLoadTask">Tracks renderer loading. If it has an exception, <paramref name="eltador"/> will be disposed.</param>
    private MaterialPreviewScene(EltadorInstance eltador, Task eltadorLoadTask, ivec2 renderSize, ILogger logger) : base(eltador, eltadorLoadTask)
    {
        _eltador = eltador;
        _eltadorLoadTask = eltadorLoadTask;
        // Set through the property so the size is validated again and a change notification is
        // raised.
        RenderSize = renderSize;
        _logger = logger;
        // Lets fatal renderer errors restart the renderer in OnRendererError.
        _eltador.OnRendererError += OnRendererError;

        // Created after the base constructor because the item needs this scene.
        Item = new MaterialPreviewItem(this);
        Children.Add(Item);
    }

    /// <summary>
    /// Cancelling first makes captures still waiting on the load task or semaphore give up. The
    /// semaphore wait then blocks until a running capture releases it in its finally block, so Stop
    /// and the buffer disposal never run mid-capture. The semaphore and token source are disposed
    /// last, after the release.
    /// </summary>
    protected override async Task DisposeInternalAsync()
    {
        // Cancel any ongoing render
        _disposeCts.Cancel();
        await base.DisposeInternalAsync();
        await _renderSemaphore.WaitAsync();
        try
        {
            _eltador.Stop();
            _hostMemory?.Dispose();
            _hostMemory = null;
        }
        finally
        {
            _renderSemaphore.Release();
        }
        _renderSemaphore.Dispose();
        _disposeCts.Dispose();
    }

    private void OnRendererError(object? sender, RendererErrorEventArgs e)
    {
        _logger.LogError($"Renderer error: {e.ErrorState}");
        // Only errors that require closing restart the renderer. The restart runs synchronously on
        // the thread that raised the event, with the current RenderSize, and puts the camera back
        // at its startup position.
        if (e.ShouldCloseRenderer)
        {
            _eltador.Stop();
            StartRenderer(RenderSize, _eltador);
        }
    }

    /// <summary>
    /// Scene log events go to the logger at debug level; the related items are not logged.
    /// </summary>
    protected override void OnLogEvent(LogArea area, string message, IEnumerable<SceneItem>? items = null)
    {
        _logger.LogDebug($"{area}: {message}");
    }

    /// <summary>
    /// Captures the rendered material.
    /// If this isn't running on the UI thread, be sure to <see cref="ConfigureAwait(bool)">ConfigureAwait(false)</see>
    /// to allow rendering on the UI thread.
    /// </summary>
    /// <exception cref="ObjectDisposedException">This scene has been disposed.</exception>
    public async Task<SKBitmap> GenerateMaterialPreviewAsync(Material material, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // RenderSize and Settings are read before the first await, so one capture uses a single
        // consistent set of values; settings are turned into immutable copies.
        ivec2 renderSize = RenderSize;
        IRendererSetting[] htmlSettings = Settings?.Select(s => s.ToImmutableSetting()).ToArray() ?? [];

        using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
        CancellationToken token = linkedSource.Token;

        await _eltadorLoadTask.WaitAsync(token).ConfigureAwait(false);

        await _renderSemaphore.WaitAsync(token).ConfigureAwait(false); // Can't dispose while rendering or potentially queued to render
        try
        {
            // Changing Material changes the item's ModelKey, which is the key passed to
            // GenerateModelAsync.
            Item.Material = material;

            using IEltadorApiScope scope = _eltador.BeginApiScope();
            // A missing renderer API is reported as this scene being disposed.
            ObjectDisposedException.ThrowIf(!scope.TryGetHeadlessApi(out IEltadorHeadlessApi? headlessApi), this);
            ObjectDisposedException.ThrowIf(!scope.TryGetCaptureApi(out IEltadorCaptureApi? captureApi), this);

            // Update renderer and scene
            ObjectDisposedException.ThrowIf(!scope.TryGetSettingsApi(out IEltadorSettingsApi? settingsApi), this);
            ObjectDisposedException.ThrowIf(!scope.TryGetCameraApi(out IEltadorCameraApi? cameraApi), this);
            string rendererResolution = $"{renderSize.x} {renderSize.y}";
            settingsApi.ExecuteConsoleCommand($"r_renderingResolution {rendererResolution}", false);
            settingsApi.ExecuteConsoleCommand($"r_captureResolution {rendererResolution}", false);
            // Console settings run after the resolution commands and in collection order, so a
            // later command for the same variable wins.
            foreach (IRendererConsoleSetting command in htmlSettings.OfType<IRendererConsoleSetting>())
            {
                settingsApi.ExecuteConsoleCommand($"{command.RendererVariable} {command.RendererValue}", false);
            }
            await RendererDeltaUpdateAsync(token).ConfigureAwait(false);
            ICameraSetting[] cameraSettings = htmlSettings.OfType<ICameraSetting>().ToArray();
            // The current camera is read once, each camera setting transforms the output of the
            // previous one, and the result is written back once.
            if (cameraSettings.Length > 0)
            {
                Verify(cameraApi.GetCamera(out EltadorAPI.CameraParams cameraParams));
                foreach (ICameraSetting cameraSetting in cameraSettings)
                    cameraParams = cameraSetting.UpdateParams(cameraParams);
                Verify(cameraApi.SetCamera(in cameraParams, CameraTransitionFlags.Instant));
            }

            // Validate renderer result buffer
            if (_hostMemory?.imageSize != renderSize)
            {
                // The buffer is kept while the size matches; the first capture (null buffer) or a
                // size change, such as 512x512 followed by 1024x768, allocates a new one.
                _hostMemory?.Dispose();
                _hostMemory = new LayeredHostMemory(renderSize.x, renderSize.y, false);
            }
            // Non-null local for use after the await.
            LayeredHostMemory hostMemory = _hostMemory;

            // Start render
            TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback maps the renderer's result code: Success completes the task, Canceled
            // cancels it, and any other code faults it with the result's name. The task runs
            // continuations asynchronously, so awaiting code does not run on the renderer's
            // callback thread.
            EltadorResult result = headlessApi.StartHostMemoryScreenshotCapturing(hostMemory, resultCode =>
            {
                EltadorResult result = (EltadorResult)resultCode;
                switch (result)
                {
                    case EltadorResult.Success:
                        tcs.SetResult();
                        break;
                    case EltadorResult.Canceled:
                        tcs.SetCanceled();
                        break;
                    default:
                        tcs.SetException(new SceneModelException(result.ToString()));
                        break;
                }
            });
            // If starting fails, the callback's task is never awaited and the failure is thrown
            // directly.
            if (result != EltadorResult.Success)
                throw new SceneModelException($"{result} when starting render.");

            // Wait for completion
            using (cancellationToken.Register(() => captureApi.StopCapturing()))
            {
                // Only the caller's token is registered to stop capturing. A stop that the
                // renderer reports as Canceled makes this await throw TaskCanceledException.
                await tcs.Task.ConfigureAwait(false);
            }

            // Extract the data from the render memory as an image
            using SKImage sceneImage = SKImage.FromPixelCopy(new SKImageInfo((int)hostMemory.imageSize.x, (int)hostMemory.imageSize.y, SKColorType.Rgba8888), hostMemory.sceneRGBA.Span);
            // Checked after the copy, so a cancellation that arrives after the render finished
            // still discards the result.
            cancellationToken.ThrowIfCancellationRequested();

            // Flip the image vertically to match the row order of the renderer memory
            SKBitmap sceneBitmap = new(sceneImage.Info);
            using SKCanvas canvas = new(sceneBitmap);
            // Scaling y by -1 around half the height maps y to height - y; for height 512 the
            // pivot is 256, so row 0 lands at 512 and the bottom row moves to the top.
            canvas.Scale(1, -1, 0, sceneBitmap.Height / 2f);
            canvas.DrawImage(sceneImage, 0, 0);
            // Marked immutable before returning; the caller owns the bitmap and should dispose it.
            sceneBitmap.SetImmutable();
            return sceneBitmap;
        }
        finally
        {
            // Released in finally, so a failed or cancelled capture does not block later captures
            // or disposal.
            _renderSemaphore.Release();
        }
    }

    /// <summary>
    /// Renders a sphere with the necessary <see cref="SceneItem">scene items</see>.
    /// </summary>
    private class MaterialPreviewItem(Scene scene) : VisualSceneItem(scene)
    {
        /// <summary>
        /// Runs once per process before the type is first used, building the shared SphereSubMesh.
        /// If the resource stream is missing, the GZipStream constructor throws and the type cannot
        /// be initialised.
        /// </summary>
        static MaterialPreviewItem()
        {
            // Load glTF from embedded resource:
            byte[] glbBytes;
            using (GZipStream glbResource = new(Assembly.GetExecutingAssembly().GetManifestResourceStream("Eltador.ViewModels.Resources.MaterialPreviewSphere.glb.gz")!, CompressionMode.Decompress))
            using (MemoryStream ms = new())
            {
                glbResource.CopyTo(ms);
                glbBytes = ms.ToArray();
            }

            Gltf model = Interface.LoadModel(new MemoryStream(glbBytes));
            // A GLB file ends with its binary chunk, so the buffer starts at total length minus
            // buffer length; a 10000-byte file with an 8000-byte buffer puts the data at offset
            // 2000.
            int bufferOffset = glbBytes.Length - model.Buffers.Single().ByteLength;
            // Single throws unless the model has exactly one mesh with exactly one primitive.
            MeshPrimitive meshPrimitive = model.Meshes.Single().Primitives.Single();

            T[] GetBuffer<T>(int viewIndex)
            {
                BufferView bufferView = model.BufferViews[viewIndex];
                // Element count is the byte length divided by the element size; a 1200-byte float
                // view gives 300 floats, which become 100 vec3 values.
                T[] data = new T[bufferView.ByteLength / Marshal.SizeOf<T>()];
                // BlockCopy copies raw bytes into the typed array, so the values are read in the
                // machine's byte order.
                Buffer.BlockCopy(glbBytes, bufferOffset + bufferView.ByteOffset, data, 0, bufferView.ByteLength);

                return data;
            }


            // ushort indices are widened to int; positions and normals are grouped in threes, and
            // UVs in twos.
            SphereSubMesh = new RenderSubmesh
            {
                Indices = GetBuffer<ushort>(meshPrimitive.Indices!.Value).Select(s => (int)s).ToArray().ToImmutableArray(),
                Vertices = GetBuffer<float>(meshPrimitive.Attributes["POSITION"]).Chunk(3).Select(i => new vec3(i)).ToArray().ToImmutableArray(),
                Normals = GetBuffer<float>(meshPrimitive.Attributes["NORMAL"]).Chunk(3).Select(i => new vec3(i)).ToArray().ToImmutableArray(),
                UVs = GetBuffer<float>(meshPrimitive.Attributes["TEXCOORD_0"]).Chunk(2).Select(i => new vec2(i)).ToArray().ToImmutableArray(),
            };
        }

        public override string Name => "Material Preview Sphere";

        private Material? _material;
        public Material? Material
        {
            get => _material;
            set => SetProperty(ref _material, value);
        }
        /// <summary>
        /// The key is the material, or a boxed 0 when there is none, so it is never null.
        /// </summary>
        protected override object ModelKey => Material ?? (object)0;
        /// <summary>
        /// The sphere stays hidden until a material is assigned.
        /// </summary>
        public override bool IsVisible => Material != null;
        private static readonly RenderSubmesh SphereSubMesh;

        protected override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default)
        {
            RenderModel sphereModel = new()
            {
                Meshes =
                [
                    new RenderMesh
                    {
                        // The with expression copies the shared sphere geometry and sets the
                        // material on the copy, leaving the static SphereSubMesh unchanged.
                        Submeshes =
                        [
                            SphereSubMesh with
                            {
                                Material = modelKey as Material,
                            },
                        ],
                    },
                ],
                PhysModelType = PhysModelType.Static,
            };
            // The model is built synchronously and returned as an already completed task.
            return Task.FromResult<Model>(sphereModel);
        }
    }
}
