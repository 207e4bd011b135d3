// Stand-in for Datalogics PDFL (third-party, not served by any registry): page rendering parameters
// (Datalogics.PDFL.PageImageParams, ColorSpace, SmoothFlags, DrawFlags), declared from what the Selmevex
// callers use.
using System;

namespace Datalogics.PDFL
{
	/// <summary>
	/// How a page is rendered to an image.
	/// </summary>
	public class PageImageParams
	{
		/// <summary>
		/// Creates rendering parameters: colour space, smoothing, pixel size, scale and drawing options.
		/// </summary>
		public PageImageParams(ColorSpace colorSpace, SmoothFlags smoothFlags, int pixelWidth, int pixelHeight, double horizontalScale, double verticalScale, DrawFlags drawFlags)
		{
			ColorSpace = colorSpace;
			SmoothFlags = smoothFlags;
			PixelWidth = pixelWidth;
			PixelHeight = pixelHeight;
			HorizontalScale = horizontalScale;
			VerticalScale = verticalScale;
			DrawFlags = drawFlags;
		}

		internal ColorSpace ColorSpace { get; }

		internal SmoothFlags SmoothFlags { get; }

		internal int PixelWidth { get; }

		internal int PixelHeight { get; }

		internal double HorizontalScale { get; }

		internal double VerticalScale { get; }

		internal DrawFlags DrawFlags { get; }
	}

	/// <summary>
	/// Colour space of a rendered image.
	/// </summary>
	public enum ColorSpace
	{
		/// <summary>Device RGB.</summary>
		DeviceRGB
	}

	/// <summary>
	/// What is anti-aliased when rendering.
	/// </summary>
	[Flags]
	public enum SmoothFlags
	{
		/// <summary>Text is smoothed.</summary>
		Text = 1,
		/// <summary>Line art is smoothed.</summary>
		Line = 2,
		/// <summary>Images are smoothed.</summary>
		Image = 4
	}

	/// <summary>
	/// Options for drawing a page.
	/// </summary>
	[Flags]
	public enum DrawFlags
	{
		/// <summary>Draw as printed (print-only content shown, screen-only content hidden).</summary>
		Printed = 1,
		/// <summary>Use spot colours.</summary>
		UseSpotColors = 2,
		/// <summary>Use the alternate colours of separation colour spaces.</summary>
		UseAlternateColors = 4
	}
}
