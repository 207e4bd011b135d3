/*
 * Event arguments that carry one integer binding id, set once by the constructor and then only
 * readable.
 */
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class PdfTemplateFormFieldSelectedEventArgs : EventArgs
    {
        public PdfTemplateFormFieldSelectedEventArgs(int bindingId)
        {
            this.bindingId = bindingId;
        }

        public int BindingId => bindingId;

        private readonly int bindingId;
    }
}
