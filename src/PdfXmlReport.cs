/*
 * Serializes a CAD document's product to XML through a PDF product writer, optionally embedding
 * rendered view images, and reports the outcome in an output-args object instead of throwing.
 * WriteProduct builds an image generator from the stored size and background settings only when
 * embedding is on. DoWrite then writes with published-data version 2.0 and records success or the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public class PdfXmlReport
	{
		private readonly bool embedViewImages;
		private readonly int viewImageWidth;
		private readonly int viewImageHeight;
        private readonly Color viewImageBackgroundColor;

		public PdfXmlReport( bool embedViewImages, int viewImageWidth, int viewImageHeight,
			Color viewImageBackgroundColor )
		{
			this.embedViewImages = embedViewImages;
			this.viewImageBackgroundColor = viewImageBackgroundColor;
			this.viewImageWidth = viewImageWidth;
			this.viewImageHeight = viewImageHeight;
		}

        /// <summary>
        /// Embedding is off here, so the zero size and empty color are never used.
        /// </summary>
        public PdfXmlReport() : this( false, 0, 0, Color.Empty ) { }

		public IOutputArgs WriteProduct( Stream outputStream, ICadDocument cadDocument, bool writeAllData )
		{
			IOutputArgs status = new CoreOutputArgs();

			if ( embedViewImages )
			{
				// The generator is disposed as soon as the write returns. Its second color is
				// always LightSkyBlue.
				using ( var imageGenerator = new ViewImageGenerator( true, viewImageWidth, viewImageHeight,
					viewImageBackgroundColor, Color.LightSkyBlue, false, cadDocument ) )
				{
					DoWrite( cadDocument, outputStream, status, imageGenerator, writeAllData );
				}
			}
			else
			{
				// Without embedding, the writer receives null instead of an image generator.
				DoWrite( cadDocument, outputStream, status, null, writeAllData );
			}

			return status;
		}

		private static void DoWrite( ICadDocument cadDocument, Stream outputStream, IOutputArgs status,
			IViewImageGenerator viewImageGenerator, bool writeAllData )
		{
			try
			{
				var productWriter = new PdfCadProductWriter( cadDocument.GetProduct(), viewImageGenerator,
                    new Dictionary<string, object>( 0 ), false, null, new string[] { "All" } );
				productWriter.Write( new XmlFormatter( outputStream ), writeAllData, PublishedDataOutputVersion.Version_2_0 );
				status.Success = true;
			}
			catch ( Exception e )
			{
				// Any exception, including one from GetProduct, ends up here. Callers must check
				// Success, since nothing is rethrown.
				status.Success = false;
				status.ErrorMessage = e.Message;
			}
		}
	}
}
