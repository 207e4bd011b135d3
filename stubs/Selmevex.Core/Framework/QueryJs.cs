// Stand-in for the Selmevex Core host's template expressions (QueryJs) and cell styles (CSS)
// (host program, not part of this repository). Expressions run on Jint.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Acornima;
using Acornima.Ast;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A link in a template cell.
    /// </summary>
    public class Hyperlink
    {
        public Hyperlink(string text, Uri link)
        {
            Text = text;
            Link = link;
        }

        public string Text { get; }

        public Uri Link { get; }
    }

    /// <summary>
    /// Makes images of views.
    /// </summary>
    public interface IViewImageGenerator : IDisposable
    {
        Bitmap GenerateImage(INamedView view);
    }

    /// <summary>
    /// Entity helpers.
    /// </summary>
    public static class EntityHelpers
    {
        /// <summary>
        /// Gets the name an entity is published under, unique among views.
        /// </summary>
        public static string GetEntityName(ICadEntity entity, Dictionary<string, bool> existingViewNames)
        {
            return entity is INamedView view ? CoreFileUtility.SanitizeViewName(existingViewNames, view.PublishedName) : entity.Name;
        }
    }

    /// <summary>
    /// A parsed template expression: its literal text and its {{{ js }}} segments, in order.
    /// </summary>
    public class QueryJsAstNode
    {
        internal QueryJsAstNode(List<QueryJsSegment> segments)
        {
            Segments = segments;
        }

        internal List<QueryJsSegment> Segments { get; }

        internal IEnumerable<Node> ScriptNodes => Segments.Where(s => s.Script != null).SelectMany(s => s.Script.Value.Program.DescendantNodesAndSelf());
    }

    /// <summary>
    /// Literal text, or the JavaScript of a {{{ js }}} segment with its prepared script.
    /// </summary>
    internal class QueryJsSegment
    {
        public QueryJsSegment(string text, int sourceIndex, Prepared<Acornima.Ast.Script>? script)
        {
            Text = text;
            SourceIndex = sourceIndex;
            Script = script;
        }

        public string Text { get; }

        public int SourceIndex { get; }

        public Prepared<Acornima.Ast.Script>? Script { get; }
    }

    /// <summary>
    /// An error in a template expression.
    /// </summary>
    public class QueryJsException : Exception
    {
        public QueryJsException(string message, int sourceIndex) : base(message)
        {
            SourceIndex = sourceIndex;
        }

        /// <summary>
        /// Gets the index in the source where the error is.
        /// </summary>
        public int SourceIndex { get; }
    }

    /// <summary>
    /// Checks parsed template expressions against the model: notes attributes that no object of the named type has.
    /// </summary>
    public class QueryJsOptimizer
    {
        private readonly Func<IDynamicObject> getTopLevelObject;
        private readonly Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollection;
        private readonly Func<IDynamicObject, IEnumerable<string>> getAttributeNames;
        private readonly Dictionary<string, HashSet<string>> attributeNamesByObjectName = new Dictionary<string, HashSet<string>>();
        private readonly List<string> warnings = new List<string>();

        public QueryJsOptimizer(
            Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdByName,
            Func<IDynamicObject, DynamicAttributeId, object> getAttributeValue,
            Func<IDynamicObject> getTopLevelObject,
            Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollection,
            Func<IDynamicObject, IEnumerable<string>> getAttributeNames,
            Func<ICadGdtAnnotation, Bitmap> generateAnnotationImage)
        {
            this.getTopLevelObject = getTopLevelObject;
            this.getObjectCollection = getObjectCollection;
            this.getAttributeNames = getAttributeNames;
        }

        /// <summary>
        /// Gets what the optimizer warns of, or null.
        /// </summary>
        public string Warning => warnings.Count == 0 ? null : string.Join("\r\n", warnings);

        internal void Inspect(QueryJsAstNode node)
        {
            foreach (var member in node.ScriptNodes.OfType<MemberExpression>())
            {
                var attributeName = QueryJsHelpers.GetMemberName(member);

                if (member.Object is Identifier objectName && attributeName != null && GetKnownAttributeNames(objectName.Name) is HashSet<string> names && !names.Contains(attributeName))
                {
                    var warning = "No " + objectName.Name + " in the model has an attribute named '" + attributeName + "'.";

                    if (!warnings.Contains(warning))
                    {
                        warnings.Add(warning);
                    }
                }
            }
        }

        private HashSet<string> GetKnownAttributeNames(string objectName)
        {
            if (!attributeNamesByObjectName.TryGetValue(objectName, out var names))
            {
                var type = QueryJsHelpers.FindObjectType(objectName);
                var objects = objectName == "Model" ? new[] { getTopLevelObject() } : type != null ? getObjectCollection(type.Id) : null;

                names = objects == null ? null : new HashSet<string>(objects.Where(o => o != null).SelectMany(getAttributeNames));
                attributeNamesByObjectName[objectName] = names;
            }

            return names;
        }
    }

    /// <summary>
    /// Parses template expressions: text with {{{ js }}} segments.
    /// </summary>
    public class QueryJsParser
    {
        private readonly QueryJsOptimizer optimizer;

        public QueryJsParser(QueryJsOptimizer optimizer)
        {
            this.optimizer = optimizer;
        }

        /// <summary>
        /// Parses a source into its literal text and {{{ js }}} segments; a syntax error is a QueryJsException at its source index.
        /// </summary>
        public QueryJsAstNode Parse(string source)
        {
            var segments = new List<QueryJsSegment>();
            var index = 0;

            while (index < source.Length)
            {
                var open = source.IndexOf("{{{", index, StringComparison.Ordinal);

                if (open < 0)
                {
                    segments.Add(new QueryJsSegment(source.Substring(index), index, null));
                    break;
                }

                if (open > index)
                {
                    segments.Add(new QueryJsSegment(source.Substring(index, open - index), index, null));
                }

                var close = source.IndexOf("}}}", open + 3, StringComparison.Ordinal);

                if (close < 0)
                {
                    throw new QueryJsException("Missing closing braces (}}})", open);
                }

                var code = source.Substring(open + 3, close - open - 3);

                segments.Add(new QueryJsSegment(code, open + 3, Prepare(code, open + 3)));
                index = close + 3;
            }

            var node = new QueryJsAstNode(segments);

            optimizer.Inspect(node);
            return node;
        }

        /// <summary>
        /// Shows the source line with the error position marked under it.
        /// </summary>
        public static string FormatErrorAtSourceIndex(string source, int sourceIndex)
        {
            sourceIndex = Math.Max(0, Math.Min(sourceIndex, source.Length));

            var lineStart = source.Substring(0, sourceIndex).LastIndexOfAny(new[] { '\r', '\n' }) + 1;
            var lineEnd = source.IndexOfAny(new[] { '\r', '\n' }, sourceIndex);

            if (lineEnd < 0)
            {
                lineEnd = source.Length;
            }

            return source.Substring(lineStart, lineEnd - lineStart) + "\n" + new string(' ', sourceIndex - lineStart) + "^";
        }

        private static Prepared<Acornima.Ast.Script> Prepare(string code, int sourceIndex)
        {
            try
            {
                return Engine.PrepareScript(code);
            }
            catch (ScriptPreparationException e) when (e.InnerException is ParseErrorException parseError)
            {
                throw new QueryJsException(parseError.Error.Description, sourceIndex + Math.Max(0, parseError.Error.Index));
            }
        }
    }

    /// <summary>
    /// Runs template expressions for the current record on a JavaScript engine.
    /// </summary>
    public class QueryJsInterpreter
    {
        private readonly Engine engine = new Engine(options => options.CatchClrExceptions());
        private readonly Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdByName;
        private readonly Func<IDynamicObject, DynamicAttributeId, object> getAttributeValue;
        private readonly Func<IDynamicObject, int, int, int, int, int, RenderMode, bool?, Bitmap> generateImage;
        private readonly Func<IDynamicObject> getTopLevelObject;
        private readonly Func<IDynamicObject, IEnumerable<string>> getAttributeNames;
        private readonly Dictionary<IDynamicObject, JsValue> jsObjects = new Dictionary<IDynamicObject, JsValue>();
        private readonly List<string> undefinedSources = new List<string>();
        private Type[] allowedReturnTypes = { typeof(string) };

        public QueryJsInterpreter(
            Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdByName,
            Func<IDynamicObject, DynamicAttributeId, object> getAttributeValue,
            Func<IDynamicObject, int, int, int, int, int, RenderMode, bool?, Bitmap> generateImage,
            Func<IDynamicObject> getTopLevelObject,
            Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollection,
            Func<IDynamicObject, IEnumerable<string>> getAttributeNames,
            Func<ICadGdtAnnotation, Bitmap> generateAnnotationImage)
        {
            this.getAttributeIdByName = getAttributeIdByName;
            this.getAttributeValue = getAttributeValue;
            this.generateImage = generateImage;
            this.getTopLevelObject = getTopLevelObject;
            this.getAttributeNames = getAttributeNames;
            engine.SetValue("Image", new Func<int, int, Bitmap>((width, height) => generateImage(ObjectContext as IDynamicObject ?? getTopLevelObject(), width, height, 255, 255, 255, RenderMode.Shaded, null)));
            engine.SetValue("Link", new Func<string, string, Hyperlink>((text, url) => new Hyperlink(text, new Uri(url))));
        }

        public Dictionary<string, object> Settings { get; set; }
        public int PageNumber { get; set; }
        public int PageCount { get; set; }
        public object ObjectContext { get; set; }
        public int RecordNumber { get; set; }
        public int RecordCount { get; set; }
        public object[] Records { get; set; }

        /// <summary>
        /// Gets the row of the current record's table data; the stand-in's records have one row each.
        /// </summary>
        public int TableRowNumber { get; private set; } = 1;

        public bool TrackUndefinedOutput { get; set; } = true;
        public bool HadUndefinedValueOutput { get; private set; }

        /// <summary>
        /// Gets the expressions that gave undefined values, or null.
        /// </summary>
        public string Warning => undefinedSources.Count == 0 ? null : "Undefined values came from: " + string.Join(", ", undefinedSources);

        /// <summary>
        /// Sets the types Interpret may give; a bool is given as text where only text is allowed.
        /// </summary>
        public void SetAllowedReturnTypes(params Type[] types)
        {
            allowedReturnTypes = types;
        }

        /// <summary>
        /// Gives a single segment's value in its own type, the text of several segments joined otherwise.
        /// </summary>
        public object Interpret(QueryJsAstNode node)
        {
            SetGlobals();

            var segments = node.Segments;

            if (segments.Count == 1 && segments[0].Script != null)
            {
                return CheckReturnType(ToClr(Evaluate(segments[0]), segments[0]), segments[0].SourceIndex);
            }

            var text = new StringBuilder();

            foreach (var segment in segments)
            {
                text.Append(segment.Script == null ? segment.Text : ToText(Evaluate(segment), segment));
            }

            return CheckReturnType(text.ToString(), 0);
        }

        /// <summary>
        /// Goes back to the first row of the current record's table data.
        /// </summary>
        public void ResetTableData()
        {
            TableRowNumber = 1;
        }

        /// <summary>
        /// Moves to the next row of the current record's table data; there is none in the stand-in's records.
        /// </summary>
        public bool NextTableRecord()
        {
            return false;
        }

        private void SetGlobals()
        {
            var context = ObjectContext as IDynamicObject;

            foreach (var type in StandardDynamicObjectTypes.AllTypes)
            {
                engine.SetValue(type.DisplayName, context != null && context.ObjectType.Id == type.Id ? ToJs(context) : JsValue.Undefined);
            }

            engine.SetValue("Model", ToJs(getTopLevelObject()));
            engine.SetValue("Item", ObjectContext as JsValue ?? JsValue.Undefined);
            engine.SetValue("Settings", Settings);
            engine.SetValue("PageNumber", PageNumber);
            engine.SetValue("PageCount", PageCount);
            engine.SetValue("RecordNumber", RecordNumber);
            engine.SetValue("RecordCount", RecordCount);
        }

        private JsValue ToJs(IDynamicObject dynamicObject)
        {
            if (dynamicObject == null)
            {
                return JsValue.Null;
            }

            if (!jsObjects.TryGetValue(dynamicObject, out var value))
            {
                var jsObject = new JsObject(engine);

                foreach (var name in getAttributeNames(dynamicObject))
                {
                    var attributeId = getAttributeIdByName(dynamicObject.ObjectType.Id, name);

                    jsObject.Set(name, JsValue.FromObject(engine, getAttributeValue(dynamicObject, attributeId)));
                }

                jsObjects[dynamicObject] = value = jsObject;
            }

            return value;
        }

        private JsValue Evaluate(QueryJsSegment segment)
        {
            try
            {
                return engine.Evaluate(segment.Script.Value);
            }
            catch (JavaScriptException e)
            {
                var lines = segment.Text.Split('\n');
                var line = Math.Max(1, Math.Min(e.Location.Start.Line, lines.Length));
                var lineStart = lines.Take(line - 1).Sum(l => l.Length + 1);

                throw new QueryJsException(e.Message, segment.SourceIndex + lineStart + e.Location.Start.Column);
            }
        }

        private object ToClr(JsValue value, QueryJsSegment segment)
        {
            if (value.IsUndefined() || value.IsString() || value.IsNumber())
            {
                return ToText(value, segment);
            }

            if (value.IsNull())
            {
                return null;
            }

            if (value.IsBoolean())
            {
                return value.AsBoolean();
            }

            if (value.IsArray())
            {
                return value.AsArray().Select(item => (object) item).ToArray();
            }

            return value is ObjectWrapper wrapper ? wrapper.Target : value.ToString();
        }

        private string ToText(JsValue value, QueryJsSegment segment)
        {
            if (value.IsUndefined() && TrackUndefinedOutput)
            {
                HadUndefinedValueOutput = true;

                if (!undefinedSources.Contains(segment.Text.Trim()))
                {
                    undefinedSources.Add(segment.Text.Trim());
                }
            }

            return value.IsNull() ? "" : value.ToString();
        }

        private object CheckReturnType(object value, int sourceIndex)
        {
            if (value == null || allowedReturnTypes.Any(t => t.IsInstanceOfType(value)))
            {
                return value;
            }

            if (value is bool boolean && allowedReturnTypes.Contains(typeof(string)))
            {
                return boolean ? "true" : "false";
            }

            throw new QueryJsException("The expression gives a " + value.GetType().Name + " where a " + string.Join(" or ", allowedReturnTypes.Select(t => t.Name)) + " is expected", sourceIndex);
        }
    }

    /// <summary>
    /// Finds a KEYWORD="value" in a template text.
    /// </summary>
    public class QueryJsExpressionValueParser
    {
        private readonly Regex keywordPattern;

        public QueryJsExpressionValueParser(string keyword)
        {
            keywordPattern = new Regex(@"\b" + keyword + @"\s*=\s*""");
        }

        /// <summary>
        /// Gives the value, or null when the keyword is not there; a {{{ js }}} value ends at the quote after its closing braces.
        /// </summary>
        public string Parse(string text, out int tokenOffset, out int tokenTextLength)
        {
            var match = keywordPattern.Match(text);

            tokenOffset = match.Success ? match.Index : -1;
            tokenTextLength = 0;

            if (!match.Success)
            {
                return null;
            }

            var valueStart = match.Index + match.Length;
            var valueEnd = -1;

            if (string.CompareOrdinal(text, valueStart, "{{{", 0, 3) == 0)
            {
                valueEnd = text.IndexOf("}}}\"", valueStart, StringComparison.Ordinal);
                valueEnd = valueEnd < 0 ? -1 : valueEnd + 3;
            }

            if (valueEnd < 0)
            {
                valueEnd = text.IndexOf('"', valueStart);
            }

            if (valueEnd < 0)
            {
                valueEnd = text.Length;
            }

            tokenTextLength = Math.Min(valueEnd + 1, text.Length) - tokenOffset;
            return text.Substring(valueStart, valueEnd - valueStart);
        }
    }

    /// <summary>
    /// Finds which collection of objects an expression iterates.
    /// </summary>
    public static class QueryJsObjectCollectionSearchVisitor
    {
        /// <summary>
        /// Gives the object type of the first object type name the expression reads (CustomCollection for Item), else InvalidId.
        /// </summary>
        public static DynamicObjectTypeId DetectObjectType(QueryJsAstNode node)
        {
            var nodes = node.ScriptNodes.ToList();
            var propertyNames = new HashSet<Node>(nodes.OfType<MemberExpression>().Where(m => !m.Computed).Select(m => m.Property));

            foreach (var identifier in nodes.OfType<Identifier>().Where(i => !propertyNames.Contains(i)))
            {
                if (identifier.Name == "Item")
                {
                    return DynamicObjectTypeId.CustomCollection;
                }

                var type = identifier.Name == "Model" ? null : QueryJsHelpers.FindObjectType(identifier.Name);

                if (type != null)
                {
                    return type.Id;
                }
            }

            return DynamicObjectTypeId.InvalidId;
        }
    }

    /// <summary>
    /// A simple templated field: its statement and whether the field is kept.
    /// </summary>
    public class TemplatedFieldInfo
    {
        public string Statement { get; set; }

        public bool PreserveFieldOption { get; set; }
    }

    /// <summary>
    /// Helpers that join template expressions to the model.
    /// </summary>
    public static class QueryJsHelpers
    {
        private static readonly QueryJsExpressionValueParser preserveParser = new QueryJsExpressionValueParser("PRESERVE");

        /// <summary>
        /// Gets the object's value of the attribute, or null when the attribute is deleted.
        /// </summary>
        public static object GetAttributeValue(IDynamicObject dynamicObject, DynamicAttributeId attributeId)
        {
            return dynamicObject.IsAttributeDeleted(attributeId) ? null : dynamicObject.GetAttributeValue(attributeId);
        }

        /// <summary>
        /// Gets the display names of the object's attributes that are not deleted.
        /// </summary>
        public static IEnumerable<string> GetAttributeNames(IDynamicObject dynamicObject)
        {
            return dynamicObject.ObjectType.Attributes.Where(a => !dynamicObject.IsAttributeDeleted(a.Id)).Select(a => a.DisplayName);
        }

        /// <summary>
        /// Gets a function that makes an annotation's image, on white at the size annotation images have where none is asked.
        /// </summary>
        public static Func<ICadGdtAnnotation, Bitmap> GetGenerateAnnotationImageFunction(GdtImageGenerator generator, ICadDocument cadDocument)
        {
            return annotation => generator.GenerateImage(annotation, 256, 128, Color.White);
        }

        /// <summary>
        /// Gives the one object type (or CustomCollection) that the ids name besides InvalidId, else InvalidId.
        /// </summary>
        public static DynamicObjectTypeId GetMostGenericObjectTypeId(DynamicObjectTypeId[] objectTypeIds)
        {
            var named = objectTypeIds.Where(id => id != DynamicObjectTypeId.InvalidId).Distinct().ToArray();

            return named.Length == 1 ? named[0] : DynamicObjectTypeId.InvalidId;
        }

        /// <summary>
        /// Gives the statement of a field text with {{{ }}}, or null; PRESERVE="true" keeps the field.
        /// </summary>
        public static TemplatedFieldInfo GetTemplatedFieldInfo(string text)
        {
            if (!text.Contains("{{{") || !text.Contains("}}}"))
            {
                return null;
            }

            var preserve = preserveParser.Parse(text, out var offset, out var length);

            return new TemplatedFieldInfo
            {
                Statement = preserve == null ? text : text.Remove(offset, length).Trim(),
                PreserveFieldOption = preserve == "true"
            };
        }

        internal static IDynamicObjectType FindObjectType(string name)
        {
            return StandardDynamicObjectTypes.AllTypes.FirstOrDefault(t => t.DisplayName == name);
        }

        internal static string GetMemberName(MemberExpression member)
        {
            if (!member.Computed)
            {
                return (member.Property as Identifier)?.Name;
            }

            return (member.Property as StringLiteral)?.Value;
        }
    }

    public enum CssTextAlign { Left, Center, Right, Justified }

    public enum CssVerticalAlign { Top, Middle, Bottom }

    public enum CssFontWeight { Normal, Bold }

    public enum CssFontStyle { Normal, Italic }

    public enum CssBorderLineStyle { None, Solid, Dashed }

    public enum CssColumnSpan { None, All }

    public enum CssTablePosition { Top, Bottom }

    /// <summary>
    /// A width in points or percent.
    /// </summary>
    public class CssWidthValue
    {
        public bool IsPercentage { get; set; }

        public double Value { get; set; }
    }

    /// <summary>
    /// A border.
    /// </summary>
    public class CssBorder
    {
        public double? Width { get; set; }

        public CssBorderLineStyle? LineStyle { get; set; }

        public Color? Color { get; set; }
    }

    /// <summary>
    /// The style of a table cell.
    /// </summary>
    public class CssProperties
    {
        public CssWidthValue Width { get; set; }
        public double? Height { get; set; }
        public double? FontSize { get; set; }
        public Color? Color { get; set; }
        public Color? BackgroundColor { get; set; }
        public double? BorderSpacing { get; set; }
        public double? PaddingLeft { get; set; }
        public double? PaddingTop { get; set; }
        public double? PaddingRight { get; set; }
        public double? PaddingBottom { get; set; }
        public CssTextAlign? TextAlign { get; set; }
        public CssVerticalAlign? VerticalAlign { get; set; }
        public CssFontWeight? FontWeight { get; set; }
        public CssFontStyle? FontStyle { get; set; }
        public CssColumnSpan? ColumnSpan { get; set; }
        public CssBorder BorderLeft { get; set; }
        public CssBorder BorderTop { get; set; }
        public CssBorder BorderRight { get; set; }
        public CssBorder BorderBottom { get; set; }
        public CssBorder TableBorder { get; set; }
        public CssTablePosition? TablePosition { get; set; }

        public void SetPadding(double padding)
        {
            PaddingLeft = PaddingTop = PaddingRight = PaddingBottom = padding;
        }

        public void SetBorder(CssBorder border)
        {
            BorderLeft = BorderTop = BorderRight = BorderBottom = border;
        }

        /// <summary>
        /// Applies the set properties of another style on top of this one.
        /// </summary>
        public void UpdateFrom(CssProperties other)
        {
            if (other == null)
            {
                return;
            }

            Width = other.Width ?? Width;
            Height = other.Height ?? Height;
            FontSize = other.FontSize ?? FontSize;
            Color = other.Color ?? Color;
            BackgroundColor = other.BackgroundColor ?? BackgroundColor;
            BorderSpacing = other.BorderSpacing ?? BorderSpacing;
            PaddingLeft = other.PaddingLeft ?? PaddingLeft;
            PaddingTop = other.PaddingTop ?? PaddingTop;
            PaddingRight = other.PaddingRight ?? PaddingRight;
            PaddingBottom = other.PaddingBottom ?? PaddingBottom;
            TextAlign = other.TextAlign ?? TextAlign;
            VerticalAlign = other.VerticalAlign ?? VerticalAlign;
            FontWeight = other.FontWeight ?? FontWeight;
            FontStyle = other.FontStyle ?? FontStyle;
            ColumnSpan = other.ColumnSpan ?? ColumnSpan;
            BorderLeft = other.BorderLeft ?? BorderLeft;
            BorderTop = other.BorderTop ?? BorderTop;
            BorderRight = other.BorderRight ?? BorderRight;
            BorderBottom = other.BorderBottom ?? BorderBottom;
            TableBorder = other.TableBorder ?? TableBorder;
            TablePosition = other.TablePosition ?? TablePosition;
        }
    }

    /// <summary>
    /// An error in a cell style.
    /// </summary>
    public class CssParserException : Exception
    {
        public CssParserException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Parses cell styles.
    /// </summary>
    public interface ICssParser
    {
        CssProperties Parse(string css);
    }

    /// <summary>
    /// Parses "name: value;" cell styles.
    /// </summary>
    public class CssParser : ICssParser
    {
        /// <summary>
        /// Parses the declarations; an unknown property or a bad value is a CssParserException.
        /// </summary>
        public CssProperties Parse(string css)
        {
            var properties = new CssProperties();

            foreach (var declaration in css.Split(';').Where(d => d.Trim().Length > 0))
            {
                var colon = declaration.IndexOf(':');

                if (colon < 0)
                {
                    throw new CssParserException("Expected 'name: value' in style '" + declaration.Trim() + "'.");
                }

                var name = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                var value = declaration.Substring(colon + 1).Trim();

                switch (name)
                {
                    case "width":
                        properties.Width = new CssWidthValue { IsPercentage = value.EndsWith("%"), Value = ParseNumber(value.TrimEnd('%')) };
                        break;
                    case "height":
                        properties.Height = ParseNumber(value);
                        break;
                    case "font-size":
                        properties.FontSize = ParseNumber(value);
                        break;
                    case "color":
                        properties.Color = ParseColor(value);
                        break;
                    case "background-color":
                        properties.BackgroundColor = ParseColor(value);
                        break;
                    case "border-spacing":
                        properties.BorderSpacing = ParseNumber(value);
                        break;
                    case "padding":
                        properties.SetPadding(ParseNumber(value));
                        break;
                    case "padding-left":
                        properties.PaddingLeft = ParseNumber(value);
                        break;
                    case "padding-top":
                        properties.PaddingTop = ParseNumber(value);
                        break;
                    case "padding-right":
                        properties.PaddingRight = ParseNumber(value);
                        break;
                    case "padding-bottom":
                        properties.PaddingBottom = ParseNumber(value);
                        break;
                    case "text-align":
                        properties.TextAlign = ParseKeyword<CssTextAlign>(value, "left", "center", "right", "justify");
                        break;
                    case "vertical-align":
                        properties.VerticalAlign = ParseKeyword<CssVerticalAlign>(value, "top", "middle", "bottom");
                        break;
                    case "font-weight":
                        properties.FontWeight = ParseKeyword<CssFontWeight>(value, "normal", "bold");
                        break;
                    case "font-style":
                        properties.FontStyle = ParseKeyword<CssFontStyle>(value, "normal", "italic");
                        break;
                    case "column-span":
                        properties.ColumnSpan = ParseKeyword<CssColumnSpan>(value, "none", "all");
                        break;
                    case "border":
                        properties.SetBorder(ParseBorder(value));
                        break;
                    case "border-left":
                        properties.BorderLeft = ParseBorder(value);
                        break;
                    case "border-top":
                        properties.BorderTop = ParseBorder(value);
                        break;
                    case "border-right":
                        properties.BorderRight = ParseBorder(value);
                        break;
                    case "border-bottom":
                        properties.BorderBottom = ParseBorder(value);
                        break;
                    case "table-border":
                        properties.TableBorder = ParseBorder(value);
                        break;
                    case "table-position":
                        properties.TablePosition = ParseKeyword<CssTablePosition>(value, "top", "bottom");
                        break;
                    default:
                        throw new CssParserException("Unknown style property '" + name + "'.");
                }
            }

            return properties;
        }

        private static double ParseNumber(string value)
        {
            var number = value.EndsWith("px") || value.EndsWith("pt") ? value.Substring(0, value.Length - 2) : value;

            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                throw new CssParserException("'" + value + "' is not a number.");
            }

            return result;
        }

        private static Color ParseColor(string value)
        {
            try
            {
                var color = ColorTranslator.FromHtml(value);

                if (!color.IsEmpty)
                {
                    return color;
                }
            }
            catch (Exception)
            {
                // Reported below.
            }

            throw new CssParserException("'" + value + "' is not a colour.");
        }

        private static T ParseKeyword<T>(string value, params string[] keywords)
        {
            var index = Array.IndexOf(keywords, value.ToLowerInvariant());

            if (index < 0)
            {
                throw new CssParserException("'" + value + "' is not one of " + string.Join(", ", keywords) + ".");
            }

            return (T) Enum.ToObject(typeof(T), index);
        }

        private static CssBorder ParseBorder(string value)
        {
            var border = new CssBorder();

            foreach (var part in value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (char.IsDigit(part[0]) || part[0] == '.')
                {
                    border.Width = ParseNumber(part);
                }
                else if (Enum.TryParse<CssBorderLineStyle>(part, true, out var lineStyle))
                {
                    border.LineStyle = lineStyle;
                }
                else
                {
                    border.Color = ParseColor(part);
                }
            }

            return border;
        }
    }
}

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    /// <summary>
    /// How an image of the model is rendered.
    /// </summary>
    public enum RenderMode
    {
        Shaded,
        Illustration
    }
}
