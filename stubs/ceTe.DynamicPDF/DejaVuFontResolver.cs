// Part of the stand-in for ceTe DynamicPDF (third-party, not served by any registry): PDFsharp needs a
// font resolver on Linux; this one maps every font family to DejaVu Sans from Debian's fonts-dejavu-core.
// The other stand-ins that draw with PDFsharp use it too.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Fonts;

namespace ceTe.DynamicPDF.Replacement
{
	/// <summary>
	/// A PDFsharp font resolver that maps every family to DejaVu Sans regular, bold, oblique or bold-oblique.
	/// </summary>
	public sealed class DejaVuFontResolver : IFontResolver
	{
		private const string FontDirectory = "/usr/share/fonts/truetype/dejavu";

		private static readonly object installLock = new object();

		private static readonly Dictionary<string, string> faceFiles = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["DejaVuSans"] = "DejaVuSans.ttf",
			["DejaVuSans-Bold"] = "DejaVuSans-Bold.ttf",
			["DejaVuSans-Oblique"] = "DejaVuSans-Oblique.ttf",
			["DejaVuSans-BoldOblique"] = "DejaVuSans-BoldOblique.ttf"
		};

		private readonly Dictionary<string, byte[]> fontData = new Dictionary<string, byte[]>(StringComparer.Ordinal);

		/// <summary>
		/// Sets a <see cref="DejaVuFontResolver"/> as PDFsharp's font resolver unless one is set already.
		/// </summary>
		public static void EnsureInstalled()
		{
			lock (installLock)
			{
				if (GlobalFontSettings.FontResolver == null)
				{
					GlobalFontSettings.FontResolver = new DejaVuFontResolver();
				}
			}
		}

		/// <summary>
		/// Maps any family to the DejaVu Sans face of the asked weight and slant.
		/// </summary>
		public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
		{
			string faceName;

			if (isBold)
			{
				faceName = isItalic ? "DejaVuSans-BoldOblique" : "DejaVuSans-Bold";
			}
			else
			{
				faceName = isItalic ? "DejaVuSans-Oblique" : "DejaVuSans";
			}

			return new FontResolverInfo(faceName);
		}

		/// <summary>
		/// Gets the TrueType data of a face named by <see cref="ResolveTypeface"/>.
		/// </summary>
		public byte[] GetFont(string faceName)
		{
			if (!faceFiles.TryGetValue(faceName, out var fileName))
			{
				fileName = faceFiles["DejaVuSans"];
			}

			lock (fontData)
			{
				if (!fontData.TryGetValue(fileName, out var data))
				{
					data = File.ReadAllBytes(Path.Combine(FontDirectory, fileName));
					fontData[fileName] = data;
				}

				return data;
			}
		}
	}
}
