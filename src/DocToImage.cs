/*
 * Renders the first page of a PDF to a bitmap no more than 1024 pixels on its longer side, using
 * the Datalogics PDF library with caller-supplied font directories. GetFirstPageImage checks the
 * semicolon-separated font directories first. It then lets RepairDocumentAsNecessary work on a
 * temporary copy, which may be rewritten with embedded fonts or as a linearized file. Rendering
 * uses that copy only when its size differs from the original. Every temporary file is recorded in
 * a list that GetFirstPageImage deletes in its finally block, whether rendering succeeds or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Drawing;
using Selmevex.Core.Framework.Utility;
using System.Globalization;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public class DocToImage
	{
		public DocToImage()
		{
		}

		/// <summary>
		/// Returns the page's crop box as it appears after the given rotation, moved so its
		/// lower-left corner sits at the origin. With Rotate0 the crop box comes back unchanged,
		/// and any rotation value other than the three listed is treated as 270 degrees.
		/// </summary>
		private static Datalogics.PDFL.Rect GetImageRectangle(Datalogics.PDFL.Page docpage, Datalogics.PDFL.PageRotation initialPageRotation)
		{
			Datalogics.PDFL.Rect cropBox = docpage.CropBox;
			double radians;
			switch (initialPageRotation)
			{
				case Datalogics.PDFL.PageRotation.Rotate0:
					return cropBox;
				case Datalogics.PDFL.PageRotation.Rotate90:
					radians = Math.PI / 2;
					break;
				case Datalogics.PDFL.PageRotation.Rotate180:
					radians = Math.PI;
					break;
				case Datalogics.PDFL.PageRotation.Rotate270:
				default:
					radians = 3 * Math.PI / 2;
					break;
			}
			// This is the PDF matrix [cos sin -sin cos 0 0]. For 90 degrees it is about [0 1 -1 0
			// 0 0], which maps (x, y) to (-y, x), so a 612 x 792 crop box lands at x from -792 to
			// 0 and y from 0 to 612.
			var rotationMatrix = new Datalogics.PDFL.Matrix(Math.Cos(radians), Math.Sin(radians), -Math.Sin(radians), Math.Cos(radians), 0, 0);

			var rotatedCropBox = cropBox.Transform(rotationMatrix);
			// The rotation can leave the box at negative coordinates, such as the -792 above, so
			// it is shifted back by its own lower-left corner, giving 0..792 by 0..612.
			var translationMatrix = new Datalogics.PDFL.Matrix(1, 0, 0, 1, -rotatedCropBox.LLx, -rotatedCropBox.LLy);
			cropBox = rotatedCropBox.Transform(translationMatrix);
			return cropBox;
		}

		/// <summary>
		/// Splits on ';' without trimming or dropping empty entries, so a trailing ';' yields an
		/// empty string that then fails the existence check.
		/// </summary>
		private List<string> GetFontDirectories(string fontList)
		{
			var fontDirectories = new List<string>();

			var arr = fontList.Split(';');
			foreach (var a in arr)
			{
				fontDirectories.Add(a);
			}

			return fontDirectories;
		}

		/// <summary>
		/// Checks every entry rather than stopping at the first bad one, so each missing directory
		/// gets its own error log line.
		/// </summary>
		private bool DoFontDirectoriesExist(List<string> fontDirectories)
		{
			var fontDirectoriesExist = true;
			foreach (var fd in fontDirectories)
			{
				if (!System.IO.Directory.Exists(fd))
				{
					LoggingDocument.LogError($"The directory path {fd} listed in the fontList options is not a valid font directory.");
					fontDirectoriesExist = false;
				}
			}

			return fontDirectoriesExist;
		}

		/// <summary>
		/// The attribute lets the catch below also receive corrupted-state exceptions, such as
		/// access violations raised in native code, under .NET Framework. The method never touches
		/// the original; it works on a copy named with a new GUID in the temp directory. Every file
		/// it creates is added to tempFilesToDelete for the caller to remove, and wasRepaired only
		/// compares byte sizes of the original and the final file.
		/// </summary>
		[HandleProcessCorruptedStateExceptions][SecurityCritical]
		private void RepairDocumentAsNecessary(string documentPath, List<string> fontDirectories, out string repairedFilePath, out bool wasRepaired, out List<string> tempFilesToDelete)
		{
			tempFilesToDelete = new List<string>();

			var originalFileSize = (new System.IO.FileInfo(documentPath)).Length;

			repairedFilePath =
				System.IO.Path.Combine(ApplicationInfo.GetSelmevexCoreTempDirectoryPath(), $"{Guid.NewGuid()}Repaired.pdf");
			System.IO.File.Copy(documentPath, repairedFilePath, true);
			tempFilesToDelete.Add(repairedFilePath);

			// The library is initialised with the font directories for this block only;
			// GetFirstPageImage opens its own instance afterwards.
			using (new Datalogics.PDFL.Library(fontDirectories))
			{
				var fontsWereEmbedded = false;
				var repairedFileSize = (new System.IO.FileInfo(repairedFilePath)).Length;

				var srcDoc = new Datalogics.PDFL.Document(repairedFilePath);
				var notEmbeddedFontList = new List<Datalogics.PDFL.Font>();
				
				var numPagesToCheckForFonts = 1;// not much gained by checking all pages since you cannot overwrite embedded fonts for the whole file using this library
				try
				{
					// With numPagesToCheckForFonts = 1 the range is 0 to 0, the first page alone.
					var fonts = srcDoc.GetFonts(0, numPagesToCheckForFonts - 1);
					var fontCheckFailed = false;
					try
					{
						foreach (var font in fonts)
						{
							if (!font.Embedded)
							{
								notEmbeddedFontList.Add(font);
							}
						}
					}
					catch(Exception)
					{
						// An exception while reading font entries is not fatal; it sends the
						// document straight to optimization and skips embedding.
						fontCheckFailed = true;
					}
					if (notEmbeddedFontList.Count > 0 | fontCheckFailed)
					{
						var mustOptimize = fontCheckFailed;
						if (!mustOptimize)
						{
							// After EmbedFonts, each font's Embedded flag is read again. If any is
							// still false the document is optimized, and if at least one became
							// true, fontsWereEmbedded marks the in-memory document as changed.
							srcDoc.EmbedFonts(notEmbeddedFontList);
							foreach (var font in notEmbeddedFontList)
							{
								fontsWereEmbedded = (fontsWereEmbedded || font.Embedded);
								if (!font.Embedded)
								{
									mustOptimize = true;
								}
							}
						}
						if (mustOptimize)
						{
							using (var optimizer = new Datalogics.PDFL.PDFOptimizer())
							{
								//	  Datalogics.PDFL.OptimizerOption::Linearize
								//	  Modify document to enable “fast web view” in a web browser.
								optimizer.SetOption(Datalogics.PDFL.OptimizerOption.Linearize, true);

								var repairedPdfDirectory = System.IO.Path.GetDirectoryName(repairedFilePath);
								var repairedPdfFileName = System.IO.Path.GetFileNameWithoutExtension(repairedFilePath);
								var repairedPdfExtension = System.IO.Path.GetExtension(repairedFilePath);
								var repairedOptimizedPdfPath = System.IO.Path.Combine(repairedPdfDirectory, repairedPdfFileName + "Optimized" + repairedPdfExtension);

								// The optimized output gets "Optimized" appended to the copy's
								// name, becomes the new repairedFilePath and is queued for
								// deletion.
								optimizer.Optimize(srcDoc, repairedOptimizedPdfPath);
								repairedFilePath = repairedOptimizedPdfPath;
								tempFilesToDelete.Add(repairedOptimizedPdfPath);

								var newRepairedFileSize = (new System.IO.FileInfo(repairedOptimizedPdfPath)).Length;
								// Whether optimization changed anything is judged only by
								// comparing its file size with the untouched copy; an equal size
								// counts as no change and is not logged.
								fontsWereEmbedded = (repairedFileSize != newRepairedFileSize);
								if (fontsWereEmbedded)
								{
									LoggingDocument.Instance.Log(LoggingLevel.Information, LoggingDocument.InfoCategoryName, string.Format(CultureInfo.InvariantCulture, "The original document was linearized because some fonts could not be embedded"));
								}
							}
						}
						// Reached when embedding alone left every listed font embedded; the
						// changed document is saved in full under a name ending in "Embedded".
						if (!mustOptimize & fontsWereEmbedded)
						{
							var repairedPdfDirectory = System.IO.Path.GetDirectoryName(repairedFilePath);
							var repairedPdfFileName = System.IO.Path.GetFileNameWithoutExtension(repairedFilePath);
							var repairedPdfExtension = System.IO.Path.GetExtension(repairedFilePath);
							var repairedEmbeddedPdfPath = System.IO.Path.Combine(repairedPdfDirectory, repairedPdfFileName + "Embedded" + repairedPdfExtension);
							srcDoc.Save(Datalogics.PDFL.SaveFlags.Full, repairedEmbeddedPdfPath);
							repairedFilePath = repairedEmbeddedPdfPath;
							tempFilesToDelete.Add(repairedEmbeddedPdfPath);
						}
					}
				}
				catch (Exception e)
				{
					// Any failure is logged at Information level and swallowed. repairedFilePath
					// keeps whatever path was last assigned, and the size check below decides
					// whether it is used.
					var failureMessage = "Failure during embedding/optimization: " + e.Message;
					LoggingDocument.Instance.Log(LoggingLevel.Information, LoggingDocument.InfoCategoryName, string.Format(CultureInfo.InvariantCulture, "WARNING: Failure during pdf optimization / repair: " + failureMessage + " was ignored, reverting to original pdf document"));
				}
				finally
				{
					// Flush pending changes.
					srcDoc.Close();
				}
			}

			var finalSize = (new System.IO.FileInfo(repairedFilePath)).Length;
			// For example, a 100,000 byte original with a 140,000 byte final file gives true. A
			// rewrite that keeps the exact size gives false, and the caller renders the original.
			wasRepaired = (originalFileSize != finalSize);
		}

		/// <summary>
		/// Throws if any font directory is missing; otherwise returns the first-page bitmap and
		/// sets truePageCount to the document's page count.
		/// </summary>
		public System.Drawing.Bitmap GetFirstPageImage(string fontList, string documentPath, out int truePageCount)
		{
			var fontDirectories = GetFontDirectories(fontList);
			if(!DoFontDirectoriesExist(fontDirectories))
			{
				throw new Exception("Font directories do not exist for pdf page image extraction.");
			}

			// repair does file size check to see if a repair actually occurred. If not( and there were supposed to be some fonts unembedded) the pdf could not be repaired
			string repairedFilePath;
			var wasRepaired = false;
			List<string> tempFilesToDelete = null;
			System.Drawing.Bitmap returnBitmap;

			try
			{
				RepairDocumentAsNecessary(documentPath, fontDirectories, out repairedFilePath, out wasRepaired, out tempFilesToDelete);
				if (wasRepaired)
				{
					documentPath = repairedFilePath;
				}
				using (new Datalogics.PDFL.Library(fontDirectories))
				{
					var doc = new Datalogics.PDFL.Document(documentPath);
					truePageCount = doc.NumPages;
					var page = doc.GetPage(0);

					// The unrotated crop box is the area handed to GetImage, while the rotated box
					// below only supplies the output width and height.
					var convertedRectangle = GetImageRectangle(page, Datalogics.PDFL.PageRotation.Rotate0);

					var convertedRectangleRotated = GetImageRectangle(page, page.Rotation);

					var rWidth = convertedRectangleRotated.Width;
					var rHeight = convertedRectangleRotated.Height;

					// Find the scale factor to get an output image that is at most 1024 pixels on a side
					var maxDimension = 1024.0; //1024 was chosen since we never exceed this when extracting embedded pdf page jpegs
					// Example: a 612 x 792 page gives scale = 1024 / 792 ≈ 1.293, so width =
					// floor(791.27) = 791 and height = 1024. With a 90 degree rotation these
					// become 1024 by 791.
					var scale = maxDimension / Math.Max(rWidth, rHeight); // the largest dimension of the page will get all the available pixel space with same aspect ratio

					var width = (int)Math.Floor(scale * rWidth);

					var height = (int)Math.Floor(scale * rHeight);

					var smoothImageFlags = Datalogics.PDFL.SmoothFlags.Text | Datalogics.PDFL.SmoothFlags.Line | Datalogics.PDFL.SmoothFlags.Image;
					var drawFlags = Datalogics.PDFL.DrawFlags.Printed | Datalogics.PDFL.DrawFlags.UseSpotColors | Datalogics.PDFL.DrawFlags.UseAlternateColors;

					// The same scale is given for both axes, so the aspect ratio of the rotated
					// page box is kept.
					var thumbParams = new Datalogics.PDFL.PageImageParams(Datalogics.PDFL.ColorSpace.DeviceRGB, smoothImageFlags, width, height, scale, scale, drawFlags);


					var image = page.GetImage(convertedRectangle, thumbParams);
					returnBitmap = image.Bitmap;
					doc.Close();

				}
			}
			finally
			{
				// tempFilesToDelete is assigned at the very start of RepairDocumentAsNecessary, so
				// this loop also removes files left by a failure during repair or rendering.
				foreach (var tempFileToDelete in tempFilesToDelete)
				{
					CoreFileUtility.DeleteTemporaryFileWithRetry(tempFileToDelete);
				}
			}
			
			return returnBitmap;
		}
	}
}
