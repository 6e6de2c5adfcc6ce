/*
 * Shared base for texture slot view models. A slot receives a TextureSource, either directly or
 * from a file path through its ITextureSourceProvider. It stores the path and original bitmap and
 * derives a preview bounded to 335×335. From the preview it builds a ProcessedImage with
 * brightness and inversion applied, and a MixedImage that splits original and adjusted along a
 * diagonal. Setting changes rebuild these images, except while loading, when EndLoading rebuilds
 * them once. The slot also holds the texture transformation and the file dialog filters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Eltador.Cad;
using Eltador.EltadorSettings;
using Eltador.Localization;
using Eltador.Materials.Textures;
using Eltador.Cad.Materials;
using Eltador.ViewModels.Materials.Textures.TextureSourceProvider;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures
{
	public abstract class TextureSlotBase : MaterialViewModelBase
	{
		/// <summary>
		/// Upper bound for the preview; ResizeImage fits the original inside it and keeps the
		/// aspect ratio.
		/// </summary>
		private readonly SKSizeI _previewSize = new SKSizeI(335, 335);

		protected readonly ITextureSourceProvider TextureSourceProvider;

		private readonly ITextureTransformationStyleProvider _transformationStyleProvider;

		private readonly IDataValidator _dataValidator;

		private string _title;

		private string _filePath;

		private SKBitmap _originalImage;

		private SKBitmap _previewImage;

		private SKBitmap _processedImage;

		private SKBitmap _mixedImage;

		private bool _isEmbedded;

		private double _width;

		private double _height;

		private double _rotation;

		private double _offsetX;

		private double _offsetY;

		private TextureCoordinateSystem _coordinateSystem;

		private bool _canModifyBrightness = true;

		/// <summary>
		/// Filters are built once as "title|patterns" pairs; for example, extensions ".png" and
		/// ".jpg" give "*.png;*.jpg".
		/// </summary>
		private static readonly string ImageFilesFilter = Localization.MaterialEditor.ImageFiles_Title + "|" + GetFilterFromExtensionList(TextureFileExtensions.ImageFileExtensions);

		private static readonly string VideoFilesFilter = Localization.MaterialEditor.VideoTextureFiles_Title + "|" + GetFilterFromExtensionList(TextureFileExtensions.VideoTextureFileExtensions);

		private static readonly string AllSupportedFilesFilter = Localization.MaterialEditor.AllSupportedTextureFiles_Title + "|" + GetFilterFromExtensionList(TextureFileExtensions.ImageFileExtensions.Concat(TextureFileExtensions.VideoTextureFileExtensions));

		/// <summary>
		/// Albedo slots get three filter entries, with all supported files listed first.
		/// </summary>
		private static readonly string AlbedoFilesFilter = $"{AllSupportedFilesFilter}|{ImageFilesFilter}|{VideoFilesFilter}";

		public TransformationStyle TransformationStyle => _transformationStyleProvider.TransformationStyle;

		public ICurrentSingleSetting<double> Brightness { get; }

		public ICurrentSingleSetting<bool> IsInverted { get; }

		public TextureSlotType SlotType { get; }

		public ICommand RemoveTextureCommand { get; }

		/// <summary>
		/// True only when SetTexture has been called since the last EndLoading.
		/// </summary>
		public bool FilePathChanged { get; private set; }

		public virtual bool HasImplicitTransformation => false;

		public Eltador.Cad.Materials.TextureSource OriginalTextureSource { get; set; }

		public FilepathTextureSource OriginalVideoSource { get; set; }

		/// <summary>
		/// RemoveTexture stores the empty source's null path, which makes this false.
		/// </summary>
		public bool HasData => !string.IsNullOrEmpty(FilePath);

		public virtual string Title
		{
			get
			{
				return _title;
			}
			set
			{
				SetProperty(ref _title, value, "Title");
			}
		}

		public string FilePath
		{
			get
			{
				return _filePath;
			}
			protected set
			{
				SetProperty(ref _filePath, value, "FilePath");
			}
		}

		public SKBitmap OriginalImage => _originalImage;

		public SKBitmap ProcessedImage
		{
			get
			{
				return _processedImage;
			}
			private set
			{
				SetProperty(ref _processedImage, value, "ProcessedImage");
			}
		}

		public SKBitmap MixedImage
		{
			get
			{
				return _mixedImage;
			}
			private set
			{
				SetProperty(ref _mixedImage, value, "MixedImage");
			}
		}

		public virtual bool IsEmbedded
		{
			get
			{
				return _isEmbedded;
			}
			protected set
			{
				SetProperty(ref _isEmbedded, value, "IsEmbedded");
			}
		}

		public virtual double Width
		{
			get
			{
				return _width;
			}
			set
			{
				// A zero width is reported to the validator but is still stored.
				if (value == 0.0)
				{
					_dataValidator.NotifyError(string.Empty);
				}
				SetProperty(ref _width, value, "Width");
			}
		}

		public virtual double Height
		{
			get
			{
				return _height;
			}
			set
			{
				if (value == 0.0)
				{
					_dataValidator.NotifyError(string.Empty);
				}
				SetProperty(ref _height, value, "Height");
			}
		}

		public virtual double Rotation
		{
			get
			{
				return _rotation;
			}
			set
			{
				SetProperty(ref _rotation, value, "Rotation");
			}
		}

		public virtual double OffsetX
		{
			get
			{
				return _offsetX;
			}
			set
			{
				SetProperty(ref _offsetX, value, "OffsetX");
			}
		}

		public virtual double OffsetY
		{
			get
			{
				return _offsetY;
			}
			set
			{
				SetProperty(ref _offsetY, value, "OffsetY");
			}
		}

		public virtual TextureCoordinateSystem CoordinateSystem
		{
			get
			{
				return _coordinateSystem;
			}
			set
			{
				SetProperty(ref _coordinateSystem, value, "CoordinateSystem");
			}
		}

		public bool CanModifyCoordinateSystem { get; }

		public bool CanModifyBrightness
		{
			get
			{
				return _canModifyBrightness;
			}
			set
			{
				SetProperty(ref _canModifyBrightness, value, "CanModifyBrightness");
			}
		}

		protected TextureSlotBase(TextureSlotType slotType, ITextureSourceProvider textureSourceProvider, ITextureTransformationStyleProvider transformationStyleProvider, IDataValidator dataValidator, ICadEnvironment cadEnvironment, string title)
		{
			TextureSourceProvider = textureSourceProvider;
			_transformationStyleProvider = transformationStyleProvider;
			_dataValidator = dataValidator;
			_title = title;
			// Brightness is a percentage with default 100 and is divided by 100 before use, so the
			// default leaves the image unchanged.
			Brightness = CreateSetting("Brightness", 100.0);
			IsInverted = CreateSetting("IsInverted", defaultValue: false);
			// Only a Rhino host allows coordinate system changes; with no CAD environment this is
			// false.
			CanModifyCoordinateSystem = cadEnvironment?.HostCad == HostCad.Rhino;
			// The initial size goes straight into the fields, bypassing the zero check and change
			// notification.
			_width = 1.0;
			_height = 1.0;
			SlotType = slotType;
			RemoveTextureCommand = new RelayCommand(delegate
			{
				RemoveTexture();
			});
			// Both settings feed UpdateProcessedImage through ImageProperty_OnPropertyChanged.
			Brightness.PropertyChanged += ImageProperty_OnPropertyChanged;
			IsInverted.PropertyChanged += ImageProperty_OnPropertyChanged;
		}

		public virtual void SetTexture(TextureSource textureSource)
		{
			SetTextureData(textureSource);
			FilePathChanged = true;
		}

		public virtual void SetTexture(string sourceFile, bool isEmbeddedInModel = false, CancellationToken cancellationToken = default(CancellationToken))
		{
			TextureSource sourceFromFile = TextureSourceProvider.GetSourceFromFile(sourceFile, isEmbeddedInModel);
			// Checked after the possibly slow load, so a request cancelled during loading does not
			// replace the current texture.
			cancellationToken.ThrowIfCancellationRequested();
			SetTexture(sourceFromFile);
		}

		public virtual Task SetTextureInteractivelyAsync(string sourceFile, Func<Task<bool>> confirm, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The load runs on the thread pool; a token that is already cancelled stops the task
			// before it starts.
			return Task.Run(delegate
			{
				SetTexture(sourceFile, isEmbeddedInModel: false, cancellationToken);
			}, cancellationToken);
		}

		public virtual void RemoveTexture()
		{
			// The empty source clears path, image and embedded flag; if an image was set, the
			// change also disables the slot.
			SetTextureData(TextureSource.Empty);
			Brightness.SetToDefault();
			IsInverted.SetToDefault();
			ResetTransformation();
		}

		public virtual void ApplyInitialTransform(DecomposedTransformation transform)
		{
			// These go through the setters, so a zero width or height in the transform is reported
			// to the validator.
			Width = transform.Width;
			Height = transform.Height;
			Rotation = transform.RotationAngle;
		}

		public abstract SKBitmap ProcessImageForDisplay(SKBitmap image);

		public string GetTextureSourceSelectionFilter()
		{
			if (!(this is AlbedoTextureSlot))
			{
				return ImageFilesFilter;
			}
			return AlbedoFilesFilter;
		}

		public void GetFileSystemLocationOfCurrentTexture(out string directory)
		{
			// The directory is empty when there is no path, the slot is disabled, or the path
			// cannot be parsed.
			if (!string.IsNullOrEmpty(FilePath) && IsEnabled.ActiveValue)
			{
				try
				{
					directory = Path.GetDirectoryName(FilePath);
					return;
				}
				catch
				{
				}
			}
			directory = string.Empty;
		}

		protected override void EndLoading()
		{
			base.EndLoading();
			UpdateProcessedImage();
			FilePathChanged = false;
		}

		protected virtual void SetTextureData(TextureSource textureSource)
		{
			FilePath = textureSource.FilePath;
			// Preview, enabled state and adjusted images are rebuilt only when the bitmap
			// reference changes; path and embedded flag are always updated.
			if (SetProperty(ref _originalImage, textureSource.Image, "OriginalImage"))
			{
				_previewImage = CreatePreviewImage();
				// A slot is enabled exactly when it holds an image.
				IsEnabled.SerializedValue = OriginalImage != null;
				UpdateProcessedImage();
			}
			IsEmbedded = textureSource.IsEmbedded;
		}

		protected virtual SKBitmap CreatePreviewImage()
		{
			return TextureSlotImageConverter.ResizeImage(_originalImage, _previewSize);
		}

		protected void ResetTransformation()
		{
			Width = 1.0;
			Height = 1.0;
			Rotation = 0.0;
			CoordinateSystem = TextureCoordinateSystem.Object;
		}

		private static string GetFilterFromExtensionList(IEnumerable<string> extensionList)
		{
			return string.Join(";", extensionList.Select((string ext) => "*" + ext));
		}

		private void UpdateProcessedImage()
		{
			// Example: brightness 100 without inversion gives ratio 1.0. ProcessImage then returns
			// the preview itself, MixImages returns it again, and all three fields hold the same
			// bitmap.
			ProcessedImage = TextureSlotImageConverter.ProcessImage(_previewImage, Brightness.ActiveValue / 100.0, IsInverted.ActiveValue);
			MixedImage = TextureSlotImageConverter.MixImages(_previewImage, ProcessedImage);
		}

		private void ImageProperty_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// While loading, changes are skipped; EndLoading does one rebuild instead.
			if (!base.Loading && e.PropertyName == "ActiveValue")
			{
				UpdateProcessedImage();
			}
		}
	}
}
