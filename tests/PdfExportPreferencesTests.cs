/*
 * Checks the PDF export preferences' default values, and that some properties show or hide, as
 * seen through TypeDescriptor, depending on the values of others.
 */
using System.ComponentModel;
using System.Drawing;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Export preferences, their defaults and the options shown or hidden by others.
    /// </summary>
    public class PdfExportPreferencesTests
    {
        [Fact]
        public void DefaultsComeFromTheDefaultSettingValues()
        {
            var preferences = new PdfExportPreferences();

            // The colours are compared as ARGB integers, so alpha counts too.
            Assert.Equal(Color.FromArgb(-3613456).ToArgb(), preferences.SceneBackgroundColor.ToArgb());
            Assert.Equal(255, preferences.PmiColor.A);
            Assert.Equal(EGdtFillStyle.FillAndOutline, preferences.GdtFillStyle);
            Assert.Equal(PdfLengthUnit.Millimeter, preferences.DisplayUnits);
            Assert.Equal(0.00001, preferences.NudgeClipPlaneOffset);
            Assert.Null(preferences.TemplateSettings);
        }

        [Fact]
        public void GdtAssociationOptionsAreHiddenWithoutAssociations()
        {
            var preferences = new PdfExportPreferences();
            Assert.True(IsBrowsable(preferences, "GdtAssociationColor"));

            // Turning association off hides both options that depend on it.
            preferences.IncludeGdtToFaceAssociation = false;

            Assert.False(IsBrowsable(preferences, "OptimizeForReader11"));
            Assert.False(IsBrowsable(preferences, "GdtAssociationColor"));
        }

        [Fact]
        public void NudgeClipPlaneShowsItsMethodAndByOffsetItsOffset()
        {
            var preferences = new PdfExportPreferences();
            Assert.False(IsBrowsable(preferences, "NudgeClipPlaneMethod"));

            preferences.NudgeClipPlane = true;
            Assert.True(IsBrowsable(preferences, "NudgeClipPlaneMethod"));
            // The method shows once nudging is on, but the offset stays hidden until the method is
            // ByOffset.
            Assert.False(IsBrowsable(preferences, "NudgeClipPlaneOffset"));

            preferences.NudgeClipPlaneMethod = NudgeClipPlaneMethodType.ByOffset;
            Assert.True(IsBrowsable(preferences, "NudgeClipPlaneOffset"));
        }

        private static bool IsBrowsable(object component, string propertyName)
        {
            // TypeDescriptor is asked with the instance, not the type, so browsability that
            // depends on the object's current values is seen. A name that is not a property gives
            // null and throws here.
            return TypeDescriptor.GetProperties(component)[propertyName].IsBrowsable;
        }
    }
}
