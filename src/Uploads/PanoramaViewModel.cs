/*
 * Presents one panorama file to the UI and carries out its actions. LoadData takes the provider's
 * PanoramaData and derives the resolution text, a cropped thumbnail and a QR code for the view
 * link, then raises change notifications. Most read-only properties read Data, so they need
 * LoadData to have run first. Upload, cloud removal, saving and deletion go through the panorama
 * provider. FlyToCommand moves the renderer camera to the panorama's stored position using the
 * current Rotation. Subscriptions to the projection state, the active renderer document and
 * instance start/stop re-raise the dependent properties through the dispatcher.
 */
using Autofac;
using Eltador.Localization;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Panorama;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Settings;
using Eltador.ViewModels.UploadsMigration;
using QRCoder;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Eltador.ViewModels.Uploads
{
    public class PanoramaViewModel : ObservableObject
    {
        private readonly IPanoramaProvider _panoramaProvider;
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        private readonly IEltadorInstance _instance;
        private readonly IEltadorCameraProjectionState _eltadorCameraProjectionState;
        private readonly IDispatcher _dispatcher;
        private bool _requiresMigration;
        private bool _hasMigrationConflict;
        private double _rotation;
        private bool _isUploading;
        private double _uploadProgress;
        
        public PanoramaViewModel(string file, IPanoramaProvider panoramaProvider, IDispatcher dispatcher, IRendererActiveDocumentObserver rendererActiveDocumentObserver, IEltadorInstance instance, IEltadorCameraProjectionState eltadorCameraProjectionState)
        {
            FileName = file;
            _panoramaProvider = panoramaProvider;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _instance = instance;
            _eltadorCameraProjectionState = eltadorCameraProjectionState;
            _dispatcher = dispatcher;
            // The command can execute only when the panorama belongs to the active renderer
            // document, the instance is running and the camera is in perspective mode.
            FlyToCommand = new RelayCommand((_) => FlyTo(), (parameter) => CanFlyToPosition && IsPerspective);
            // Each handler is registered with this instance as owner and filtered to one property
            // name, so only changes to perspective mode or to the active source trigger it.
            PropertyChangedWeakEventManager.AddHandler(_eltadorCameraProjectionState, ProjectionState_Changed, this, nameof(IEltadorCameraProjectionState.IsInPerspectiveMode));
            PropertyChangedWeakEventManager.AddHandler(_rendererActiveDocumentObserver, OnActiveRendererDocumentChanged, this, nameof(IRendererActiveDocumentObserver.Source));

            // Starting or stopping the instance changes CanFlyToPosition, so both events reuse the
            // document-changed handler.
            _instance.AddStartedWeakEventHandler(OnActiveRendererDocumentChanged, this);
            _instance.AddStoppedWeakEventHandler(OnActiveRendererDocumentChanged, this);
        }

        public PanoramaData? Data { get; private set; }
        /// <summary>
        /// This property and the others below that dereference Data throw until LoadData has
        /// supplied it.
        /// </summary>
        public DateTime TimeOfCreation => Data!.TimeOfCreation;
        public DateTime TimeOfCreationLocal => Data!.TimeOfCreation.ToLocalTime();
        public string? Resolution { get; private set; }

        private string? _viewLink => _panoramaProvider.GetViewLink(Data!);

        public string? Project => Data!.ProjectName;

        public SKBitmap? Thumbnail { get; private set; }

        public int Size => 150;

        public ICommand FlyToCommand { get; }

        /// <summary>
        /// Counts as in the cloud while an upload is running, before the provider reports it as
        /// uploaded; for this reason the IsUploading setter raises this property.
        /// </summary>
        public bool IsInCloud => IsUploading || _panoramaProvider.IsUploaded(Data!);

        public bool IsProcessing => Data!.IsProcessing;

        public bool IsLegacyPanorama => Data!.IsLegacyPanorama;

        public bool IsStereo => Data!.IsStereo;

        /// <summary>
        /// Becomes true with the first thumbnail that decodes and stays true afterwards.
        /// </summary>
        public bool IsLoaded => Thumbnail is not null;
        /// <summary>
        /// Matches by name against the active renderer document; with no active document the right
        /// side is null, so any non-null project name gives false.
        /// </summary>
        public bool IsCurrentProject => Data!.ProjectName == _rendererActiveDocumentObserver.Source?.Name;

        public bool CanFlyToPosition => IsCurrentProject && _instance.IsRunning;

        public bool UploadedWithTrial =>
            _panoramaProvider.IsUploaded(Data!) && _panoramaProvider.IsUploadedWithTrial(Data!);

        public bool IsPerspective => _eltadorCameraProjectionState.IsInPerspectiveMode;

        public bool ModificationsEnabled => !_requiresMigration;
        
        public bool ShowMigrationIndicator => _requiresMigration || _hasMigrationConflict;

        public double Rotation
        {
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }
        
        public bool IsUploading
        {
            get => _isUploading;
            private set
            {
	            if (SetProperty(ref _isUploading, value))
	            {
		            RaisePropertyChanged(nameof(IsInCloud));
	            }
            }
        }

        public double UploadProgress
        {
            get => _uploadProgress;
            private set => SetProperty(ref _uploadProgress, value);
        }

        /// <summary>
        /// Grouping label for a panorama's age: three fixed localized labels for recent items,
        /// otherwise a label built from the creation month.
        /// </summary>
        public struct AgeCategory
        {
            public static AgeCategory Today { get; } = new AgeCategory(Eltador.Localization.Panorama.AgeCategory_Today);
            public static AgeCategory Yesterday { get; } = new AgeCategory(Eltador.Localization.Panorama.AgeCategory_Yesterday);
            public static AgeCategory Last7Days { get; } = new AgeCategory(Eltador.Localization.Panorama.AgeCategory_Last7Days);

            private readonly string _name;

            private AgeCategory(string name)
            {
                _name = name;
            }

            public AgeCategory(DateTime dt)
            {
                DateTime month = new DateTime(dt.Year, dt.Month, 1);
                // "Y" is the current culture's year-month pattern, so every panorama from the same
                // month gets the same label whatever its day.
                _name = month.ToString("Y");
            }

            public override string ToString() => _name;
        }

        public AgeCategory Age
        {
            get
            {
                var today = DateTime.Today;
                var date = Data!.TimeOfCreation.ToLocalTime().Date;
                // Dates are compared in local time at day precision. If today is the 10th and
                // creation was the 2nd, ageInDays is 8 and the month label is used. A future
                // creation date gives a negative count and falls into Today.
                var ageInDays = (today - date).Days;
                if (ageInDays <= 0)
                {
                    return AgeCategory.Today;
                }

                if (ageInDays == 1)
                {
                    return AgeCategory.Yesterday;
                }

                if (ageInDays <= 7)
                {
                    return AgeCategory.Last7Days;
                }

                return new AgeCategory(date);
            }
        }

        public string FileName { get; }

        public string? ViewLink => _viewLink;

        public Guid AccountPanoramaGuid => Data!.AccountPanoramaGuid;
        public string ViewId => Data!.ViewId;

        public SKBitmap? QRCode { get; private set; }

        public async Task UploadAsync()
        {
            IsUploading = true;
            UploadProgress = 0.0;

            try
            {
                // Progress<T> posts its reports to the synchronization context captured here, so
                // UploadProgress is updated on the calling context when there is one.
                var progressHandler = new Progress<double>(progress => UploadProgress = progress);
                await _panoramaProvider.UploadAsync(FileName, progressHandler);
            }
            finally
            {
                // Also runs when the upload fails, so the item always leaves the uploading state;
                // the provider's exception still reaches the caller.
                IsUploading = false;
            }
        }

        public async Task RemoveFromCloudAsync()
        {
            await _panoramaProvider.DeleteFromCloudAsync(FileName, Data!);
        }

        public void LoadData(PanoramaData data)
        {
            // Rotation is set only on the first load, so a later LoadData keeps whatever rotation
            // was set in the meantime. Rotated images start at -90 degrees; others start at the
            // negated camera yaw converted to degrees.
            if (Data is null)
            {
                if (data.ImageIsRotated)
                {
                    Rotation = -90;
                }
                else
                {
	                Rotation = Calculator.RadianToDegree(-data.Camera.yaw);
                }
            }
            
            Data = data;
            
            Resolution = $"{data.Width} x {data.Height}";
	        // The image is decoded only when bytes are present, and the bytes are then cleared
	        // from data. A later load without bytes therefore keeps the previous thumbnail.
	        if (data.ThumbnailContent is { Length: > 0 })
		    {
			    Thumbnail = CreateThumbnail(SKBitmap.Decode(data.ThumbnailContent));
			    Thumbnail.SetImmutable();
			    data.ThumbnailContent = null;
		    }

            // Must run after Data is assigned, because ViewLink reads it.
            CalcucateQrCode();
            
            // Notifications come after all assignments, so bound views read the fully updated
            // state.
            RaisePropertyChanged(nameof(ViewLink));
			RaisePropertyChanged(nameof(IsInCloud));
			RaisePropertyChanged(nameof(IsProcessing));
			RaisePropertyChanged(nameof(IsLegacyPanorama));
            RaisePropertyChanged(nameof(UploadedWithTrial));
            RaisePropertyChanged(nameof(Resolution));
            RaisePropertyChanged(nameof(Thumbnail));
            RaisePropertyChanged(nameof(IsLoaded));
            RaisePropertyChanged(nameof(QRCode));
        }
        
        /// <summary>
        /// The two flags feed only the derived properties raised below.
        /// </summary>
        public void SetMigrationStatus(bool requiresMigration, bool hasMigrationConflict)
        {
            _requiresMigration = requiresMigration;
            _hasMigrationConflict = hasMigrationConflict;
            
            RaisePropertyChanged(nameof(ModificationsEnabled));
            RaisePropertyChanged(nameof(ShowMigrationIndicator));
        }

        public PanoramaViewModel Clone()
        {
            // MemberwiseClone shares the provider, dispatcher, thumbnail and QR bitmaps with the
            // original. Only Data is replaced by its own Clone, and the copy starts out not
            // uploading.
            var clone = (PanoramaViewModel)MemberwiseClone();
            clone.Data = clone.Data!.Clone();
            clone.IsUploading = false;
            return clone;
        }

        private void ProjectionState_Changed(object? sender, PropertyChangedEventArgs e)
        {
            // The notification is posted through the dispatcher rather than raised on the thread
            // that reported the change.
            _dispatcher.InvokeAsync(() => RaisePropertyChanged(nameof(IsPerspective)));
        }

        private void OnActiveRendererDocumentChanged(object? sender, EventArgs e)
        {
            _dispatcher.InvokeAsync(() =>
            {
                RaisePropertyChanged(nameof(IsCurrentProject));
                RaisePropertyChanged(nameof(CanFlyToPosition));
            });
        }

        private void FlyTo()
        {
            var camera = Data!.Camera;

            camera.pitch = 0;
            // Converts the displayed rotation back to yaw and levels the pitch; a Rotation of -90
            // degrees becomes a yaw of π/2 radians.
            camera.yaw = (float)Calculator.DegreeToRadian(-Rotation);

            if (Data.ImageIsRotated)
            {
                // For rotated images, the stored yaw minus a quarter turn is added as an extra
                // offset.
                camera.yaw += (float)(Data.Camera.yaw - Math.PI / 2);
            }

            // Yaw, pitch and roll are turned into a quaternion, and the transition flags below set
            // both position and orientation.
            var orientation = Calculator.FromEulerAngles(camera.yaw, camera.pitch, camera.roll);

            var parameters = new EltadorAPI.CameraParams
            {
                Position = new GlmSharp.vec3(camera.x, camera.y, camera.z),
                Orientation = (GlmSharp.quat)orientation,
            };

            // The API scope is disposed when the method ends; if no camera API is available,
            // nothing happens.
            using var apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetCameraApi(out var cameraApi))
            {
                cameraApi.SetCamera(ref parameters, CameraTransitionFlags.None | CameraTransitionFlags.SetPosition |
                                                    CameraTransitionFlags.SetOrientation);
            }
        }

        public void DeletePanorama()
        {
            _panoramaProvider.Delete(FileName);
        }

        public async Task<bool> SaveToFileAsync(string saveFile)
        {
            try
            {
                // Any exception, including one from the provider, is reported as false.
                return await _panoramaProvider.TrySaveImageToFileAsync(Data!, saveFile, FileName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Crops a fixed window from the right-middle part of the raw image, higher up for stereo
        /// images, and scales it to the thumbnail size.
        /// </summary>
        private SKBitmap CreateThumbnail(SKBitmap rawImage)
        {
            var topOffsetPercentage = 0.33f;
            var bottomOffsetPercentage = 0.71f;

            if (Data!.IsStereo)
            {
                topOffsetPercentage = 0.15f;
                bottomOffsetPercentage = 0.35f;
            }

            // For a 4000 x 2000 mono image, the window spans x 2480 to 3520 and y 660 to 1420,
            // which is a 1040 x 760 area.
            SKRect rect = new SKRect(
                rawImage.Width * 0.62f, //left
                rawImage.Height * topOffsetPercentage, //top
                rawImage.Width * 0.88f, //right
                rawImage.Height * bottomOffsetPercentage); //bottom

            var tempBitmap = new SKBitmap((int)rect.Width, (int)rect.Height);

            var destinationArea = new SKRect(0, 0, rect.Width, rect.Height);
            var sourceArea = new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom);

            using (var canvas = new SKCanvas(tempBitmap))
            {
                canvas.DrawBitmap(rawImage, sourceArea, destinationArea);
            }

            // Whatever the source size, the crop is scaled without filtering to a fixed 207 x 152
            // bitmap.
            var resizedBitmap = new SKBitmap(207, 152, false);
            tempBitmap.ScalePixels(resizedBitmap, SKFilterQuality.None);

            return resizedBitmap;
        }

        public bool CanRemoveFromCloud() => _panoramaProvider.SupportsCloudModification && _panoramaProvider.IsUploaded(Data!);

        /// <summary>
        /// Moves the account fields from source to target and clears them on source, so the account
        /// data ends up on the target alone. Property changes are then raised on both, because both
        /// changed.
        /// </summary>
        public static void TransferAccountData(PanoramaViewModel source, PanoramaViewModel target)
        {
            target.Data!.AccountPanoramaGuid = source.Data!.AccountPanoramaGuid;
            source.Data.AccountPanoramaGuid = default;

            target.Data.AccountViewLink = source.Data.AccountViewLink;
            source.Data.AccountViewLink = null;

            target.Data.AccountPanoramaUploadedWithTrial = source.Data.AccountPanoramaUploadedWithTrial;
            source.Data.AccountPanoramaUploadedWithTrial = false;

            string[] changedPropertyNames =
            {
                nameof(AccountPanoramaGuid), nameof(ViewLink), nameof(UploadedWithTrial), nameof(IsInCloud)
            };
            foreach (var property in changedPropertyNames)
            {
                target.RaisePropertyChanged(property);
                source.RaisePropertyChanged(property);
            }
        }

        /// <summary>
        /// Encodes ViewLink with error-correction level Q as a PNG with 20-pixel modules, then
        /// decodes it and scales it to a fixed 200 x 200 without filtering. When ViewLink is null,
        /// QRCode keeps its previous value.
        /// </summary>
        private void CalcucateQrCode()
        {
            if (ViewLink == null)
            {
                return;
            }

            var codeData = QRCodeGenerator.GenerateQrCode(ViewLink, QRCodeGenerator.ECCLevel.Q);
            var pgnCode = new PngByteQRCode(codeData);
            using var graphicsData = new MemoryStream(pgnCode.GetGraphic(20));
            var graphicsStream = SKBitmap.Decode(graphicsData);

            var resizedStream = new SKBitmap(200, 200, false);
            graphicsStream.ScalePixels(resizedStream, SKFilterQuality.None);
            resizedStream.SetImmutable();
            QRCode = resizedStream;
        }
    }
}
