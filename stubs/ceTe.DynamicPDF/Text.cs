// Stand-in for ceTe DynamicPDF (third-party, not served by any registry): the text encoders of the
// ceTe.DynamicPDF.Text namespace, declared from what the Selmevex callers use.
namespace ceTe.DynamicPDF.Text
{
	/// <summary>
	/// Base class of encoders that map text to a font's character codes.
	/// </summary>
	public abstract class Encoder
	{
		internal Encoder()
		{
		}
	}

	/// <summary>
	/// An encoder with one byte per character.
	/// </summary>
	public class SingleByteEncoder : Encoder
	{
		internal static readonly SingleByteEncoder WinAnsi = new SingleByteEncoder();

		internal SingleByteEncoder()
		{
		}
	}
}
