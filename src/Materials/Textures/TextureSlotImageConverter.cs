/*
 * Static bitmap helpers for the slot previews: fitting an image into a size, applying brightness
 * and inversion with a colour matrix, and combining two images split along a diagonal. Each helper
 * returns null for a null source and may return the input bitmap itself when no change is needed.
 * New bitmaps are made immutable.
 */
using System;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures
{
	internal static class TextureSlotImageConverter
	{
		private static float[] GetColorMatrix(bool isInverted, double brightness)
		{
			// Each colour channel becomes scale × value + offset, and alpha is kept; for example,
			// inverted at ratio 0.8 gives −0.8 × value plus an offset of 1.
			float scale = (float)((isInverted ? (-1f) : 1f) * brightness);
			float offset = (isInverted ? 1f : 0f);
			return new float[20]
			{
				scale, 0f, 0f, 0f, offset, 0f, scale, 0f, 0f, offset,
				0f, 0f, scale, 0f, offset, 0f, 0f, 0f, 1f, 0f
			};
		}

		public static SKBitmap ResizeImage(SKBitmap source, SKSizeI availableSize)
		{
			if (source == null)
			{
				return null;
			}
			if (availableSize.IsEmpty || availableSize == source.Info.Size)
			{
				return source;
			}
			double scaleX = (double)availableSize.Width / (double)source.Width;
			double scaleY = (double)availableSize.Height / (double)source.Height;
			double scale = Math.Min(scaleX, scaleY);
			// The smaller factor keeps the aspect ratio. For example, 1000×500 into 335×335 gives
			// scale 0.335 and 335×167 after truncation. Smaller images are enlarged.
			SKSizeI size = new SKSizeI((int)((double)source.Width * scale), (int)((double)source.Height * scale));
			return source.Resize(size, new SKSamplingOptions(SKCubicResampler.Mitchell));
		}

		public static SKBitmap ProcessImage(SKBitmap source, double brightness, bool isInverted)
		{
			if (source == null)
			{
				return null;
			}
			// A ratio above 0.9999 without inversion returns the source itself, which MixImages
			// detects by reference.
			if (brightness > 0.9999 && !isInverted)
			{
				return source;
			}
			SKBitmap result = new SKBitmap(source.Info);
			using (SKCanvas canvas = new SKCanvas(result))
			{
				float[] colorMatrix = GetColorMatrix(isInverted, brightness);
				using (SKColorFilter colorFilter = SKColorFilter.CreateColorMatrix(colorMatrix))
				using (SKPaint paint = new SKPaint
				{
					ColorFilter = colorFilter
				})
				{
					canvas.DrawBitmap(source, 0f, 0f, paint);
				}
			}
			result.SetImmutable();
			return result;
		}

		public static SKBitmap MixImages(SKBitmap source, SKBitmap other)
		{
			if (source == null)
			{
				return null;
			}
			if (source == other)
			{
				return source;
			}
			SKBitmap result = new SKBitmap(source.Info.WithColorType(SKColorType.Bgra8888));
			using (SKCanvas canvas = new SKCanvas(result))
			{
				using SKPath path = new SKPath();
				// This triangle is the upper-left half, above the diagonal from the top-right to
				// the bottom-left corner. Source is drawn inside it and other everywhere else.
				SKPoint[] points = new SKPoint[3]
				{
					new SKPoint(0f, 0f),
					new SKPoint(source.Width, 0f),
					new SKPoint(0f, source.Height)
				};
				path.AddPoly(points);
				canvas.Save();
				canvas.ClipPath(path, SKClipOperation.Intersect);
				canvas.DrawBitmap(source, 0f, 0f);
				canvas.Restore();
				canvas.ClipPath(path, SKClipOperation.Difference);
				canvas.DrawBitmap(other, 0f, 0f);
			}
			result.SetImmutable();
			return result;
		}
	}
}
