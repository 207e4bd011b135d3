// Stand-in for the Selmevex Core host's template expressions (QueryJs) and cell styles (CSS)
// (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.Drawing;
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
    /// A parsed template expression.
    /// </summary>
    public class QueryJsAstNode
    {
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
    /// Optimizes parsed template expressions against the model.
    /// </summary>
    public class QueryJsOptimizer
    {
        public QueryJsOptimizer(
            Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdByName,
            Func<IDynamicObject, DynamicAttributeId, object> getAttributeValue,
            Func<IDynamicObject> getTopLevelObject,
            Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollection,
            Func<IDynamicObject, IEnumerable<string>> getAttributeNames,
            Func<ICadGdtAnnotation, Bitmap> generateAnnotationImage)
        {
        }

        /// <summary>
        /// Gets what the optimizer warns of, or null.
        /// </summary>
        public string Warning { get; }
    }

    /// <summary>
    /// Parses template expressions.
    /// </summary>
    public class QueryJsParser
    {
        public QueryJsParser(QueryJsOptimizer optimizer)
        {
        }

        public QueryJsAstNode Parse(string source)
        {
            throw new NotImplementedException("J2");
        }

        /// <summary>
        /// Shows the source with the error position marked.
        /// </summary>
        public static string FormatErrorAtSourceIndex(string source, int sourceIndex)
        {
            throw new NotImplementedException("J2");
        }
    }

    /// <summary>
    /// Runs template expressions for the current record.
    /// </summary>
    public class QueryJsInterpreter
    {
        public QueryJsInterpreter(
            Func<DynamicObjectTypeId, string, DynamicAttributeId> getAttributeIdByName,
            Func<IDynamicObject, DynamicAttributeId, object> getAttributeValue,
            Func<IDynamicObject, int, int, int, int, int, RenderMode, bool?, Bitmap> generateImage,
            Func<IDynamicObject> getTopLevelObject,
            Func<DynamicObjectTypeId, IEnumerable<IDynamicObject>> getObjectCollection,
            Func<IDynamicObject, IEnumerable<string>> getAttributeNames,
            Func<ICadGdtAnnotation, Bitmap> generateAnnotationImage)
        {
        }

        public Dictionary<string, object> Settings { get; set; }
        public int PageNumber { get; set; }
        public int PageCount { get; set; }
        public object ObjectContext { get; set; }
        public int RecordNumber { get; set; }
        public int RecordCount { get; set; }
        public object[] Records { get; set; }
        public int TableRowNumber { get; }
        public bool TrackUndefinedOutput { get; set; } = true;
        public bool HadUndefinedValueOutput { get; }
        public string Warning { get; }

        public void SetAllowedReturnTypes(params Type[] types)
        {
            throw new NotImplementedException("J2");
        }

        public object Interpret(QueryJsAstNode node)
        {
            throw new NotImplementedException("J2");
        }

        public void ResetTableData()
        {
            throw new NotImplementedException("J2");
        }

        public bool NextTableRecord()
        {
            throw new NotImplementedException("J2");
        }
    }

    /// <summary>
    /// Finds a KEYWORD="value" in a template text.
    /// </summary>
    public class QueryJsExpressionValueParser
    {
        public QueryJsExpressionValueParser(string keyword)
        {
        }

        public string Parse(string text, out int tokenOffset, out int tokenTextLength)
        {
            throw new NotImplementedException("J2");
        }
    }

    /// <summary>
    /// Finds which collection of objects an expression iterates.
    /// </summary>
    public static class QueryJsObjectCollectionSearchVisitor
    {
        public static DynamicObjectTypeId DetectObjectType(QueryJsAstNode node)
        {
            throw new NotImplementedException("J2");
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
        public static object GetAttributeValue(IDynamicObject dynamicObject, DynamicAttributeId attributeId)
        {
            throw new NotImplementedException("J2");
        }

        public static IEnumerable<string> GetAttributeNames(IDynamicObject dynamicObject)
        {
            throw new NotImplementedException("J2");
        }

        public static Func<ICadGdtAnnotation, Bitmap> GetGenerateAnnotationImageFunction(GdtImageGenerator generator, ICadDocument cadDocument)
        {
            throw new NotImplementedException("J2");
        }

        public static DynamicObjectTypeId GetMostGenericObjectTypeId(DynamicObjectTypeId[] objectTypeIds)
        {
            throw new NotImplementedException("J2");
        }

        public static TemplatedFieldInfo GetTemplatedFieldInfo(string text)
        {
            throw new NotImplementedException("J2");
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
            throw new NotImplementedException("J2");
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
        public CssProperties Parse(string css)
        {
            throw new NotImplementedException("J2");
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
