using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Writer;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// Formatter for Pdf published data in some flavor of JSON.
	/// </summary>
	public class PdfJsonFormatter : GenericFormatter
	{
		private readonly Stream outputStream;

		private readonly bool prettyPrint;

		private readonly bool isPdfXfaOutput;

		/// <summary>
		/// A map of CAD entities ids numbers to strings that can be used by the Selmevex API to refer
		/// to the data belonging to or created by that entity. As of this writing Pdf is the
		/// only consumer of this data. 3D only needs to generate it.
		/// </summary>
		private Dictionary<int, string> idTracker;

		private const string ValuePropertyName = "objectValue";

		private MemoryStream jsonStream;

		public PdfJsonFormatter( Stream outputStream, bool prettyPrint, bool isPdfXfaOutput,
			PublishedDataOutputVersion outputVersion )
		{
			this.outputStream = outputStream;
			this.prettyPrint = prettyPrint;
			this.isPdfXfaOutput = isPdfXfaOutput;
			OutputVersion = outputVersion;
		}

		public override bool SupportsLists => true;

		public override bool IncludeExtraInformation => false;

		public override string TableHeaderName => "columns";

		public override string TableValuePropertyName => ValuePropertyName;

		public override string XmlValuePropertyName => ValuePropertyName;

		private PublishedDataOutputVersion OutputVersion { get; set; }

		protected override void OnStart()
		{
			idTracker = new Dictionary<int, string>();
			jsonStream = new MemoryStream();
			jsonStream.Write( Encoding.UTF8.GetBytes( "{" ), 0, 1 );
		}

		private void WriteToStream( string data )
		{
			var dataAsArray = Encoding.UTF8.GetBytes( data );
			outputStream.Write( dataAsArray, 0, dataAsArray.Length );
		}

		private void WriteToJsonStream( string data )
		{
			var dataAsArray = Encoding.UTF8.GetBytes( data );
			jsonStream.Write( dataAsArray, 0, dataAsArray.Length );
		}

		protected override void OnStartList( string listName )
		{
            TakeCareOfCommaFromPreviousStackFrame();
			WriteUnicodeEscapedCharactersToJsonStream( listName );
			WriteToJsonStream( ":" );
			WriteToJsonStream( "[" );
			CurrentStackFrame.FirstListItem = true;
		}

		protected override void OnStartObject( string objectName, int? cadEntityId )
		{
			// Comma handling must run before the key or brace is written, or the separator would
			// land after it.
			var previousFrame = TakeCareOfCommaFromPreviousStackFrame();
			CurrentStackFrame.FirstObjectProperty = true;

			if ( cadEntityId != null )
			{
				var lastAccessExpression = "this";
				var frameArray = stack.ToArray();
				// Reads the frame array from its last-but-one element back to the first, so the
				// last element never appears in the path. A list frame named "items" with
				// CurrentListCount 3 adds ".items[2]", the item just counted, and the frame after
				// it is skipped.
				for ( var i = frameArray.Length - 2; i >= 0; i-- )
				{
					var frame = frameArray[i];
					lastAccessExpression = lastAccessExpression + "." + frame.Name;
					if ( frame.Type == GenericFormatter.FrameType.List )
					{
						lastAccessExpression += string.Format(CultureInfo.InvariantCulture, "[{0}]", frame.CurrentListCount - 1 );
						i--;
					}
				}

				// A later object with the same entity id replaces the earlier path.
				idTracker[cadEntityId.Value] = lastAccessExpression;
			}

			if ( previousFrame.Type == GenericFormatter.FrameType.List )
			{
				// json object within list
				WriteToJsonStream( "{" );
			}
			else
			{
				WriteUnicodeEscapedCharactersToJsonStream( objectName );
				WriteToJsonStream( ": {" );
			}
		}

		private GenericFormatter.FormatFrame TakeCareOfCommaFromPreviousStackFrame()
		{
			var previousFrame = PreviousStackFrame;
			if (previousFrame.Type == GenericFormatter.FrameType.Object)
			{
				// Every element except the first is preceded by a comma, and the flag is cleared
				// so the next sibling gets one.
				if (!previousFrame.FirstObjectProperty)
				{
					WriteToJsonStream(",");
				}
				previousFrame.FirstObjectProperty = false;
			}
			else if (previousFrame.Type == GenericFormatter.FrameType.List)
			{
				if (!previousFrame.FirstListItem)
				{
					WriteToJsonStream(",");
				}
				previousFrame.FirstListItem = false;
			}
			return previousFrame;
		}

		protected override void OnAddObjectProperty( string propertyName, object nativeValue, string textValue )
		{
			// Renamed to "objectValue2" so it cannot clash with the table value property name.
			if (propertyName == ValuePropertyName)
			{
				// Don't want this guy to conflict with the Pdf table value property indicator,
				// which is the same string. Otherwise will produce invalid JSON. It's
				// the user's fault there, but we should at least prevent invalid JSON by munging
				// the string here since table data properties will not be output with this name.
				propertyName = propertyName + "2";
			}
			DoXmlAddObjectProperty( propertyName, nativeValue, textValue );
		}

		protected override void OnAddObjectProperty( object nativeValue, string textValue )
		{
			DoXmlAddObjectProperty( ValuePropertyName, nativeValue, textValue );
		}

		private void DoXmlAddObjectProperty( string propertyName, object nativeValue, string textValue )
		{
			if ( !CurrentStackFrame.FirstObjectProperty )
			{
				WriteToJsonStream( "," );
			}
			CurrentStackFrame.FirstObjectProperty = false;
			WriteUnicodeEscapedCharactersToJsonStream( propertyName );
			WriteToJsonStream( ":" );
			AddValue( nativeValue, textValue );
		}

		private string DescribeStack()
		{
			var strB = "";
			var frameArr = stack.ToArray();

			foreach ( var frame in Enumerable.Reverse( frameArr ) )
			{
				if ( frame.Type == GenericFormatter.FrameType.List )
				{
					// Shows CurrentListCount itself, not the zero-based index used in the id
					// paths.
					strB = strB + "[" + frame.CurrentListCount + "]";
				}
				else
				{
					strB += frame.Name;
				}

				if ( frame != frameArr[0] )
				{
					strB += ".";
				}
			}

			return strB;
		}

		private void AddValue( object nativeValue, string textValue )
		{
			Type type = null;
			if ( nativeValue != null )
			{
				type = nativeValue.GetType();
			}
			// && binds tighter than ||, so this matches a NaN Single or any Double. The inner test
			// then throws only for NaN; infinities go on to Encode.
			if ( type == typeof ( Single ) && Single.IsNaN( (Single)nativeValue ) || type == typeof ( Double ) )
			{
				if ( type == typeof ( Single ) || Double.IsNaN( (Double)nativeValue ) )
				{
				   // Exception here because Newtonsoft JSON.Net supports legacy NaN values by automatically
                   // converting them to "null" value. JS code expect them to still be NaN so just throwing an error here.
					var stackDescription = DescribeStack();
					throw new NaNInJsonException(
						"Error when creating published data, could not write NaN value for identifier: \n" +
							stackDescription + "\n\n" );
				}
			}

			// .NET NOTE - here is where we broke the coupling to Javascript, which had originally tried
			// to follow .NET's type coercion pretty closely, but Javascript and .NET have fundamentally
			// different lazy-equality semantics, so we need type-safe notes for any data value serialized
			// to JSON.

			// numbers
			if ( type != null &&
				(type == typeof ( Single ) || type == typeof ( Double ) || type == typeof ( SByte ) || type == typeof ( Byte ) ||
					type == typeof ( Int16 ) || type == typeof ( UInt16 ) || type == typeof ( Int32 ) ||
					type == typeof ( UInt32 ) || type == typeof ( Int64 ) || type == typeof ( UInt64 ) ||
					type == typeof ( Decimal )) )
			{
				WriteToJsonStream( Encode( nativeValue ) );
				return;
			}

			// bools
			if ( type != null && type == typeof ( Boolean ) )
			{
				var val = (Boolean)nativeValue;
				WriteToJsonStream( val ? "true" : "false" );
				return;
			}

			// Anything that is neither number nor bool and has no text is written as JSON null.
			if ( textValue == null )
			{
				WriteToJsonStream( "null" );
				return;
			}

			// strings
			WriteUnicodeEscapedCharactersToJsonStream( textValue );
		}

		private void WriteUnicodeEscapedCharactersToJsonStream( string textValue )
		{
			if (textValue == null)
			{
				WriteToJsonStream("null");
				return;
			}

			// Encode returns a quoted JSON string, so names and text values arrive already quoted
			// and escaped.
			var jsonString = Encode( textValue );

			for ( var i = 0; i < jsonString.Length; i++ )
			{
				var c = jsonString[i];
				var escaped = c > 127
					? string.Format( CultureInfo.InvariantCulture, @"\u{0:x4}", (ushort)c )
					: c.ToString( CultureInfo.InvariantCulture );
				WriteToJsonStream( escaped );
			}
		}

		private static string Encode( object value )
		{
			string escaped;
			using ( var tmp = new MemoryStream() )
			{
				new System.Runtime.Serialization.Json.DataContractJsonSerializer( value.GetType() ).WriteObject( tmp, value );
				escaped = Encoding.UTF8.GetString( tmp.ToArray() );
			}
			return escaped;
		}

		protected override void OnAddBareListItem( object nativeValue, string textValue )
		{
			if ( !CurrentStackFrame.FirstListItem )
			{
				WriteToJsonStream( "," );
			}

			CurrentStackFrame.FirstListItem = false;
			AddValue( nativeValue, textValue );
		}

		public override void WriteNestedArray(string[] collection, bool isLastNestedArray)
		{
			if (CurrentStackFrameType != GenericFormatter.FrameType.List)
			{
				throw new InvalidOperationException("WriteNestedArray is only intended for use within arrays.");
			}

			// We are lucky that we are writing fairly long (hundreds) of strings at once,
			// so it costs us basically nothing to do a little string concatenation here.
			var arrayToWrite = "[";
			// Items are written as given, with no quoting or escaping, so callers must pass
			// JSON-ready text. An empty collection gives "[]".
			for (var i = 0; i < collection.Length; i++)
			{
				var bareListItem = collection[i];
				arrayToWrite += bareListItem;
				if (i < collection.Length - 1)
				{
					arrayToWrite += ",";
				}
			}
			arrayToWrite += "]";
			// This method never touches FirstListItem, so commas between nested arrays depend only
			// on isLastNestedArray.
			if (!isLastNestedArray)
			{
				arrayToWrite += ",";
			}

			WriteToJsonStream(arrayToWrite);
		}

		protected override void OnEndObject( string objectName )
		{
			WriteToJsonStream( "}" );
		}

		protected override void OnEndList( string listName )
		{
			WriteToJsonStream( "]" );
		}

		protected override string OnEnd()
		{
			var jsonString = Encoding.UTF8.GetString(jsonStream.ToArray());

			// here we're going to remove the opening/closing { that are there only because the
			// base xml class is expecting one, we don't really want it for json
			jsonString = jsonString.Substring( 11, jsonString.Length - 12 );
			if ( prettyPrint )
			{
				var prettyPrinter = new JsonPrettyPrinter( new JsonPPStrategyContext() );
				jsonString = prettyPrinter.PrettyPrint( jsonString );
			}

		    if ( OutputVersion == PublishedDataOutputVersion.July2015JsApiSupport )
		    {
		        AppendJsonApi(isPdfXfaOutput ? "JsonApi_PdfXfa.js" : "JsonApi_Pdf.js", jsonString,
		            false);
		    }
		    else
		    {
		        AppendJsonApi("JsonApi_deprecated.js", jsonString, true);
		    }

            // The buffer is released here, so OnStart must run again before this instance writes
            // more data. The result goes to outputStream, and null is returned.
            jsonStream.Dispose();
			jsonStream = null;
			return null;
		}

		private void WriteIdMap()
		{
			WriteToStream("    var idMap = {\r\n");
			var count = idTracker.Count;
			var iter = 0;
			foreach ( var kvp in idTracker )
			{
				iter++;
				// Keys and paths are written unquoted, in dictionary enumeration order, with a
				// separator only between entries.
				WriteToStream( "    " + kvp.Key + ":" + kvp.Value );
				if ( iter < count )
				{
					WriteToStream( ",\r\n" );
				}
			}
			WriteToStream("\r\n    };\r\n\r\n");
		}

		public static Stream GetJavascriptStream( string jsFilename )
		{
			// When the variable is set but the file is missing, the embedded resource is used
			// instead.
			var javascriptOverridePath = Environment.GetEnvironmentVariable("SELMEVEX_JS_OVERRIDE_PATH");
			if (javascriptOverridePath != null)
			{
				var jsOverridePath = Path.Combine( javascriptOverridePath, jsFilename );
				if ( File.Exists( jsOverridePath ) )
				{
					Console.WriteLine("Using " + jsOverridePath + " instead of Javascript resource!!!");
					return File.OpenRead(jsOverridePath);
				}

				Console.WriteLine("Could not find path " + jsOverridePath + " returning embedded resource.");
			}

			var jsEmbeddedResourceFilename =
			"Selmevex.Core.Component.Cad.Implementation.Formats.javascript." + jsFilename;
			Console.WriteLine("Using .js resource: " + jsEmbeddedResourceFilename );

			// Returns null when no resource has this name; AppendJsonApi throws in that case.
			return Assembly.GetExecutingAssembly().GetManifestResourceStream(jsEmbeddedResourceFilename);
		}

		private void AppendJsonApi(string jsFilename, string json, bool deprecated)
		{
			var javascriptStream = GetJavascriptStream( jsFilename );
			if (javascriptStream == null)
			{
				throw new Exception("The embedded javascript file " + jsFilename + " was not found for the specified JSON output format.");
			}

			using ( var reader = new StreamReader( javascriptStream ) )
			{
				// The script must contain a line matching one of these patterns. Lines before it
				// are copied as they are, and the matching line is replaced by the product
				// assignment.
				var idMap = new Regex( @" .*this.product = \{\};" );
				var productMap = new Regex( @" .*this.product = data;" );

				var line = reader.ReadLine();
				if ( line == null )
				{
					throw new Exception( "Unexpected end of json stream." );
				}
				while ( !idMap.IsMatch(line) && !productMap.IsMatch(line) )
				{
					WriteToStream( line + "\r\n" );
					line = reader.ReadLine();
				}
				// Indentation copies the position of the first 't' on the matched line. With no
				// 't', IndexOf returns -1 and no spaces are written.
				var chars = line.IndexOf( 't' );
				var spaces = "";
				for (var i = 0; i < chars; i++)
				{
					spaces = spaces.Insert( spaces.Length, " " );
				}
				WriteToStream( spaces + "this.product = " );
				WriteToStream( json );
				WriteToStream( "\r\n" + spaces + "};\r\n" );
				// The id map is written only for the deprecated script, after the product
				// assignment.
				if ( deprecated )
				{
					// include legacy, pre-06.2015 guys
					WriteIdMap();
				}
				WriteToStream(reader.ReadToEnd());
			}
		}
	}
}
