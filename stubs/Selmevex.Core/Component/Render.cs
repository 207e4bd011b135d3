// Stand-in for the Selmevex Core host's renderer (host program, not part of this repository): instead of
// rendering, it draws the name of the view, object or annotation on a bitmap of the asked size and background.

using System;
using System.Collections.Generic;
using System.Drawing;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Primitives;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The settings a view image generator was made for.
    /// </summary>
    public class ImageGeneratorSpecification
    {
        private readonly string key;

        /// <summary>
        /// Describes a generator by its image size, background, render mode and GD&amp;T showing.
        /// </summary>
        public ImageGeneratorSpecification(int width, int height, Color background, RenderMode renderMode, bool showGdt)
        {
            key = string.Join("/", width, height, background.ToArgb(), renderMode, showGdt);
        }

        public override bool Equals(object obj) => obj is ImageGeneratorSpecification other && other.key == key;

        public override int GetHashCode() => key.GetHashCode();
    }

    /// <summary>
    /// Makes images of a document's views.
    /// </summary>
    public class ViewImageGenerator : IViewImageGenerator
    {
        private readonly int width;

        private readonly int height;

        private readonly Color background;

        /// <summary>
        /// Prepares to make images of the given size and background.
        /// </summary>
        public ViewImageGenerator(bool showGdt, int width, int height, Color background, Color capColor, bool illustration, ICadDocument cadDocument)
        {
            this.width = width;
            this.height = height;
            this.background = background;
        }

        /// <summary>
        /// Prepares to make images of the size and background given as text (a background as #RRGGBB).
        /// </summary>
        public ViewImageGenerator(bool showGdt, string width, string height, string background, Color capColor, bool illustration, ICadDocument cadDocument)
            : this(showGdt, int.Parse(width), int.Parse(height), ColorTranslator.FromHtml(background), capColor, illustration, cadDocument)
        {
        }

        /// <summary>
        /// Makes the image of a view.
        /// </summary>
        public Bitmap GenerateImage(INamedView view)
        {
            return DrawName(view.Name, width, height, background);
        }

        /// <summary>
        /// Makes an image of the object for a template cell, reusing a generator of the same settings.
        /// </summary>
        public static Bitmap GenerateImage(Dictionary<ImageGeneratorSpecification, IViewImageGenerator> generators, IDynamicObject context,
            int width, int height, int r, int g, int b, Color capColor, RenderMode renderMode, bool showGdtInFront,
            ReducedPointFont pointFont, bool removeUndesiredIllustrationLines, ICadDocument cadDocument)
        {
            var background = Color.FromArgb(r, g, b);
            var specification = new ImageGeneratorSpecification(width, height, background, renderMode, showGdtInFront);
            if (!generators.TryGetValue(specification, out var generator))
            {
                generator = new ViewImageGenerator(showGdtInFront, width, height, background, capColor, renderMode == RenderMode.Illustration, cadDocument);
                generators[specification] = generator;
            }

            return context is INamedView view ? generator.GenerateImage(view) : DrawName((context as ICadEntity)?.Name ?? context.ObjectType.DisplayName, width, height, background);
        }

        /// <summary>
        /// Draws a name in the middle of a new bitmap, in black or white, whichever stands out on the background.
        /// </summary>
        internal static Bitmap DrawName(string name, int width, int height, Color background)
        {
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(6, height / 10), GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.Clear(background);
                graphics.DrawString(name, font, background.GetBrightness() < 0.5 ? Brushes.White : Brushes.Black, new RectangleF(0, 0, width, height), format);
            }
            return bitmap;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Makes images of GD&amp;T annotations.
    /// </summary>
    public class GdtImageGenerator
    {
        /// <summary>
        /// Makes the image of an annotation.
        /// </summary>
        public Bitmap GenerateImage(ICadGdtAnnotation annotation, int width, int height, Color background)
        {
            return ViewImageGenerator.DrawName(annotation.Name, width, height, background);
        }
    }
}
