using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Utility;
using ceTe.DynamicPDF.Merger;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// Extracts Acrobat Form Fields from PDF and outputs them in CSV format.
	/// </summary>
	public class PdfFormFieldExtractor
	{
		public Dictionary<string, string> Extract( string filename )
		{
			var document = new MergeDocument( new PdfDocument( filename ) );
			var nameValuePairs = new Dictionary<string, string>();
			foreach ( ceTe.DynamicPDF.Forms.FormField field in document.Form.Fields )
			{
				// Indexer assignment means a repeated field name keeps the last value instead of
				// throwing.
				nameValuePairs[field.Name] = EnsureNewlinesAreCorrect( field.Value );
			}
			return nameValuePairs;
		}

		private static string EnsureNewlinesAreCorrect( string fieldValue )
		{
			// dynamic pdf will add \r but not always \n after them
			// so \n's are added if there is a \r that doesn't have a \n after it.
			if ( fieldValue == null )
			{
				return null;
			}
			var fixedValue = "";
			for ( var i = 0; i < fieldValue.Length; i++ )
			{
				fixedValue += fieldValue[i].ToString();
				if ( fieldValue[i] != '\r' )
				{
					continue;
				}
				// A lone \r gets a \n, including a trailing one, and an existing \r\n is left
				// alone, so "a\rb\r\n\r" becomes "a\r\nb\r\n\r\n".
				if ( i + 1 < fieldValue.Length )
				{
					if ( fieldValue[i + 1] != '\n' )
					{
						fixedValue += "\n";
					}
				}
				else
				{
					fixedValue += "\n";
				}
			}
			return fixedValue;
		}

		public string ExtractToCsv( string filename )
		{
			var nameValuePairs = Extract( filename );
			var csvData = "Name,Value\r\n";
			// Rows are sorted by field name, so the output does not depend on the form's field
			// order.
			foreach ( var pair in nameValuePairs.OrderBy( p => p.Key ) )
			{
				csvData += CsvLite.Escape( pair.Key );
				csvData += ",";
				csvData += CsvLite.Escape( pair.Value );
				csvData += "\r\n";
			}
			return csvData;
		}
	}
}
