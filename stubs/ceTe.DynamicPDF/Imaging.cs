// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the image data classes of
// the ceTe.DynamicPDF.Imaging namespace, declared from what the Selmevex callers use.
using System.IO;

namespace ceTe.DynamicPDF.Imaging
{
	/// <summary>
	/// Base class of encoded image data.
	/// </summary>
	public abstract class ImageData
	{
		internal ImageData(byte[] data)
		{
			Data = data;
		}

		internal byte[] Data { get; }
	}

	/// <summary>
	/// PNG image data.
	/// </summary>
	public class PngImageData : ImageData
	{
		/// <summary>
		/// Reads PNG image data from the current position of a stream to its end.
		/// </summary>
		public PngImageData(Stream stream)
			: base(ReadAll(stream))
		{
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (var buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);
				return buffer.ToArray();
			}
		}
	}
}
