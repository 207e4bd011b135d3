// Stand-in for Datalogics PDFL (third-party, not served by any registry): the library session
// (Datalogics.PDFL.Library), declared from what the Selmevex callers use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Datalogics.PDFL
{
	/// <summary>
	/// A session of the PDF library; documents are used while it is alive.
	/// </summary>
	public sealed class Library : IDisposable
	{
		/// <summary>
		/// Starts a session that looks for fonts in the given directories.
		/// </summary>
		public Library(IEnumerable<string> fontDirectories)
		{
			FontDirectories = fontDirectories.ToList();
			Current = this;
		}

		internal IReadOnlyList<string> FontDirectories { get; }

		// The session that is alive, whose font directories documents use.
		internal static Library Current { get; private set; }

		/// <summary>
		/// Ends the session.
		/// </summary>
		public void Dispose()
		{
			if (Current == this)
			{
				Current = null;
			}
		}
	}
}
