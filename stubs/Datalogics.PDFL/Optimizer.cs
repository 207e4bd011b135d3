// Stand-in for Datalogics PDFL (third-party, not served by any registry): the document optimizer
// (Datalogics.PDFL.PDFOptimizer, OptimizerOption), declared from what the Selmevex callers use.
using System;
using System.Collections.Generic;

namespace Datalogics.PDFL
{
	/// <summary>
	/// Rewrites a document in an optimized form.
	/// </summary>
	public sealed class PDFOptimizer : IDisposable
	{
		private readonly Dictionary<OptimizerOption, bool> options = new Dictionary<OptimizerOption, bool>();

		/// <summary>
		/// Creates an optimizer with no options set.
		/// </summary>
		public PDFOptimizer()
		{
		}

		/// <summary>
		/// Turns an option on or off.
		/// </summary>
		public void SetOption(OptimizerOption option, bool value)
		{
			options[option] = value;
		}

		/// <summary>
		/// Writes an optimized copy of the document to a file: here the whole document written anew by PDFsharp,
		/// which does not linearize.
		/// </summary>
		public void Optimize(Document document, string filePath)
		{
			document.PdfDocument.Save(filePath);
		}

		/// <summary>
		/// Releases the optimizer.
		/// </summary>
		public void Dispose()
		{
		}

		internal bool GetOption(OptimizerOption option)
		{
			return options.TryGetValue(option, out var value) && value;
		}
	}

	/// <summary>
	/// Options of the optimizer.
	/// </summary>
	public enum OptimizerOption
	{
		/// <summary>Linearize the document for fast web view.</summary>
		Linearize
	}
}
