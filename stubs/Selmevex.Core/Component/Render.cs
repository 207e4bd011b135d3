// Stand-in for the Selmevex Core host's renderer (host program, not part of this repository).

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
    }

    /// <summary>
    /// Makes images of a document's views.
    /// </summary>
    public class ViewImageGenerator : IViewImageGenerator
    {
        public ViewImageGenerator(bool showGdt, int width, int height, Color background, Color capColor, bool illustration, ICadDocument cadDocument)
        {
        }

        public ViewImageGenerator(bool showGdt, string width, string height, string background, Color capColor, bool illustration, ICadDocument cadDocument)
        {
        }

        public Bitmap GenerateImage(INamedView view)
        {
            throw new NotImplementedException("J1");
        }

        /// <summary>
        /// Makes an image of the object for a template cell, reusing a generator of the same settings.
        /// </summary>
        public static Bitmap GenerateImage(Dictionary<ImageGeneratorSpecification, IViewImageGenerator> generators, IDynamicObject context,
            int width, int height, int r, int g, int b, Color capColor, RenderMode renderMode, bool showGdtInFront,
            ReducedPointFont pointFont, bool removeUndesiredIllustrationLines, ICadDocument cadDocument)
        {
            throw new NotImplementedException("J2");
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
    }
}
