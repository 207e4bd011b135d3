/*
 * Holds the user-scoped settings for PDF export and keeps the property-grid visibility of
 * dependent options in step with the switches they depend on. Each property reads and writes the
 * base class's string-keyed indexer under its own property name, casting on read, while its
 * attributes supply the preference key, category, label and default. The constructor and the
 * setters of IncludeGdtToFaceAssociation, NudgeClipPlane and NudgeClipPlaneMethod call
 * ChangeBrowsableState. RefreshProperties.All makes the grid re-read every property after those
 * edits, so it shows only the options that apply. AcceptVisitor hands the two object-valued
 * settings, template settings and document properties, to a recipe visitor, creating empty ones
 * first when they are null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Drawing.Design;
using System.Xml.Serialization;

using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Configure;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Serializable settings object that also fulfils IPdfExportPreferences; the only interface
    /// member implemented here is GetTemplateSettings, which exposes the template settings through
    /// their interface type.
    /// </summary>
    [Serializable]
    public class PdfExportPreferences : CoreApplicationSettings, IPdfExportPreferences
    {
        /// <summary>
        /// Preference keys reused by the PreferenceKey attributes of TemplateSettings,
        /// DocumentProperties and CreateAttributeXmlFile; every other property spells its key
        /// inline.
        /// </summary>
        public const string TemplateSettingsKey = "Selmevex.Core.CadAdapter.Export.Pdf.TemplateSettings";
        public const string DocumentPropertiesKey = "Selmevex.Core.CadAdapter.Export.Pdf.DocumentProperties";
        public const string CreateAttributeXmlFileKey = "Selmevex.Core.CadAdapter.Export.Pdf.CreateAttributeXmlFile";

        /// <summary>
        /// Repeats the setters' visibility logic using the values the getters return at
        /// construction, so the dependent options start out flagged correctly. With the defaults,
        /// IncludeGdtToFaceAssociation is true, so OptimizeForReader11 and GdtAssociationColor are
        /// flagged true. NudgeClipPlane is false, so NudgeClipPlaneMethod and NudgeClipPlaneOffset
        /// are both flagged false.
        /// </summary>
        public PdfExportPreferences()
        {
            ChangeIncludeGdtAssociationBrowsableState(IncludeGdtToFaceAssociation);
            ChangeBrowsableState("NudgeClipPlaneMethod", NudgeClipPlane);
            // The offset needs both conditions: nudging on and method ByOffset. For example,
            // NudgeClipPlane true with method Automatic yields false, so the offset stays hidden.
            ChangeBrowsableState("NudgeClipPlaneOffset", NudgeClipPlane && NudgeClipPlaneMethod == NudgeClipPlaneMethodType.ByOffset);
        }

        /// <summary>
        /// Edited in the grid through PdfTemplateSettingsEditor. Because this is a reference type,
        /// the getter's cast yields null when null is stored, which is the case AcceptVisitor
        /// guards against.
        /// </summary>
        [Editor(typeof(PdfTemplateSettingsEditor), typeof(UITypeEditor))]
        [PreferenceKey(TemplateSettingsKey)]
        [Category("Template")]
        [DisplayName("Template Settings")]
        [Description("The PDF template settings, which includes the template file and field/attribute binding information.")]
        [DefaultSettingValue("")]
        [UserScopedSetting]
        [Browsable(true)]
        public PdfTemplateSettings TemplateSettings
        {
            // Every property in this class follows this pattern: the indexer key equals the
            // property name, not the preference key, and the getter casts the stored object. For
            // value-type properties, a null or differently typed stored value makes that cast
            // throw.
            get { return (PdfTemplateSettings)this["TemplateSettings"]; }
            set { this["TemplateSettings"] = value; }
        }

        #region IPdfExportPreferences Members
        /// <summary>
        /// Returns the stored object as is, without the null substitution that AcceptVisitor
        /// performs, so callers can receive null if AcceptVisitor has not run.
        /// </summary>
        public IPdfTemplateSettings GetTemplateSettings()
        {
            return TemplateSettings;
        }
        #endregion

        /// <summary>
        /// The setter stores any int, including zero or negative values; nothing here checks the
        /// range.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.FpsForAnimation")]
        [Category("Animation")]
        [DisplayName("Frames per second")]
        [Description("The desired frame rate specified as the number of frames per second.")]
        [DefaultSettingValue("30")]
        [UserScopedSetting]
        [Browsable(true)]
        public int FpsForAnimation
        {
            get { return (int)this["FpsForAnimation"]; }
            set { this["FpsForAnimation"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.CreateJsFileForAnimation")]
        [Category("Animation")]
        [DisplayName("Include animation")]
        [Description("When this setting is enabled, animations will be included in the PDF file.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool CreateJsFileForAnimation
        {
            get { return (bool)this["CreateJsFileForAnimation"]; }
            set { this["CreateJsFileForAnimation"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.SceneBackgroundColor")]
        [Category("Appearance")]
        [DisplayName("Background Color")]
        [Description("The color to use for the 3D background.")]
        [DefaultSettingValue("-3613456")]
        [UserScopedSetting]
        [Browsable(true)]
        public Color SceneBackgroundColor
        {
            get { return (Color)this["SceneBackgroundColor"]; }
            set { this["SceneBackgroundColor"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.ToolbarVisible")]
        [Category("Appearance")]
        [DisplayName("Toolbar visible on activation")]
        [Description("The default behavior of the Acrobat interactive toolbar associated with the 3D view. If true, a toolbar should be displayed by default when the 3D view is activated and given focus. If false, a toolbar should not be displayed by default.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool ToolbarVisible
        {
            get { return (bool)this["ToolbarVisible"]; }
            set { this["ToolbarVisible"] = value; }
        }

        /// <summary>
        /// RefreshProperties.All tells the property grid to re-query all properties after this
        /// value changes, so the browsable flags changed in the setter show up immediately.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.IncludeGdtToFaceAssociation")]
        [Category("GD&T Associations")]
        [DisplayName(" Include GD&T to geometry associations")]
        [Description("When this setting is enabled, selecting a GD&T entity in Acrobat Reader will cause the associated geometry to be highlighted.")]
        [DefaultSettingValue("true")]
        [RefreshProperties(RefreshProperties.All)]
        [UserScopedSetting]
        [Browsable(true)]
        public bool IncludeGdtToFaceAssociation
        {
            get { return (bool)this["IncludeGdtToFaceAssociation"]; }
            set
            {
                this["IncludeGdtToFaceAssociation"] = value;
                // Stores the value first, then updates the two dependent options, so their
                // visibility follows each edit and not only the state at construction.
                ChangeIncludeGdtAssociationBrowsableState(value);
            }
        }

        /// <summary>
        /// Shared by the constructor and the IncludeGdtToFaceAssociation setter so both toggle the
        /// same two dependents. The name strings must be kept in step with the OptimizeForReader11
        /// and GdtAssociationColor property names when either is renamed.
        /// </summary>
        private void ChangeIncludeGdtAssociationBrowsableState(bool value)
        {
            ChangeBrowsableState("OptimizeForReader11", value);
            ChangeBrowsableState("GdtAssociationColor", value);
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.OptimizeForReader11")]
        [Category("GD&T Associations")]
        [DisplayName("\tOptimize GD&T associations for Adobe Reader 11")]
        [Description("When this setting is enabled, GD&T associations are optimized for Reader Version 11. Note: GD&T associations that are optimized for Reader Version 11 will NOT be apparent when viewed on earlier versions of Reader.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool OptimizeForReader11
        {
            get { return (bool)this["OptimizeForReader11"]; }
            set { this["OptimizeForReader11"] = value; }
        }


        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.GdtAssociationColor")]
        [Category("GD&T Associations")]
        [DisplayName("\tHighlight Color for Associated Geometry")]
        [Description("The color to use to highlight any geometry that is associationed with the selected GD&T.")]
        [DefaultSettingValue("-16711936")]
        [UserScopedSetting]
        [Browsable(true)]
        public Color GdtAssociationColor
        {
            get { return (Color)this["GdtAssociationColor"]; }
            set { this["GdtAssociationColor"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.ShowGdtInFront")]
        [Category("GD&T Rendering")]
        [DisplayName("Show GD&T in front of part geometry")]
        [Description("When this setting is enabled, GD&T will be shown always in front of all part geometry.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool ShowGdtInFront
        {
            get { return (bool)this["ShowGdtInFront"]; }
            set { this["ShowGdtInFront"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.GdtFillStyle")]
        [Category("GD&T Rendering")]
        [DisplayName("Style for areas that are filled")]
        [Description("The style to use on areas that are filled such as text and arrowheads.")]
        [DefaultSettingValue("FillAndOutline")]
        [UserScopedSetting]
        [Browsable(true)]
        public EGdtFillStyle GdtFillStyle
        {
            get { return (EGdtFillStyle)this["GdtFillStyle"]; }
            set { this["GdtFillStyle"] = value; }
        }

        /// <summary>
        /// The key comes from the public CreateAttributeXmlFileKey constant rather than an inline
        /// literal, so other code can refer to the same string.
        /// </summary>
        [PreferenceKey(CreateAttributeXmlFileKey)]
        [Category("General")]
        [DisplayName("XML file export")]
        [Description("When this setting is enabled, attribute data and occurrence structure will be copied to a separate XML file. The XML file will have the same file path as the exported PDF (except for the file extension).")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool CreateAttributeXmlFile
        {
            get { return (bool)this["CreateAttributeXmlFile"]; }
            set { this["CreateAttributeXmlFile"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.RemoveUndesiredIllustrationLines")]
        [Category("General")]
        [DisplayName("Remove Undesired Illustration Lines")]
        [Description("Remove undesired illustration lines from simple mesh shells.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool RemoveUndesiredIllustrationLines
        {
            get { return (bool)this["RemoveUndesiredIllustrationLines"]; }
            set { this["RemoveUndesiredIllustrationLines"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.SoftwareStippling")]
        [Category("General")]
        [DisplayName("Software stippling for supplemental curves")]
        [Description("Please note that when this setting is enabled, the published PDF file size may slightly increase when the design geometry includes many stippled supplemental curve entities.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool SoftwareStippling
        {
            get { return (bool)this["SoftwareStippling"]; }
            set { this["SoftwareStippling"] = value; }
        }

        /// <summary>
        /// The preference key ends in LengthUnit while the property and its indexer key are
        /// DisplayUnits. These are separate names, and a rename must keep both consistent where
        /// they are used.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.LengthUnit")]
        [Category("General")]
        [DisplayName("Display Units")]
        [Description("The length units to display in Acrobat.")]
        [DefaultSettingValue("Millimeter")]
        [UserScopedSetting]
        [Browsable(true)]
        public PdfLengthUnit DisplayUnits
        {
            get { return (PdfLengthUnit)this["DisplayUnits"]; }
            set { this["DisplayUnits"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.DesiredPointFontOnExport")]
        [Category("General")]
        [DisplayName("Export Point Style")]
        [Description("The drawing style to use when exporting a point in Acrobat.")]
        [DefaultSettingValue("Point")]
        [UserScopedSetting]
        [Browsable(true)]
        public ReducedPointFont DesiredPointFontOnExport
        {
            get { return (ReducedPointFont)this["DesiredPointFontOnExport"]; }
            set { this["DesiredPointFontOnExport"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.CompressMesh")]
        [Category("General")]
        [DisplayName("Apply lossy compression to the 3D Tessellated Brep")]
        [Description("When this setting is enabled, the PDF file size is compressed at the expense of model accuracy, i.e. 3D measurements will be less precise. Occassionally, the compression may corrupt the PDF and so this option is not recommended.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool CompressMesh
        {
            get { return (bool)this["CompressMesh"]; }
            set { this["CompressMesh"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.GenerateCrossSectionCaps")]
        [Category("Cross Sections")]
        [DisplayName("Selmevex Core generated cross-section caps")]
        [Description("When this setting is enabled, the PDF will include cross-sections caps generated by Selmevex Core.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool GenerateCrossSectionCaps
        {
            get { return (bool)this["GenerateCrossSectionCaps"]; }
            set { this["GenerateCrossSectionCaps"] = value; }
        }

        /// <summary>
        /// Like IncludeGdtToFaceAssociation, this carries RefreshProperties.All because its setter
        /// changes the visibility of NudgeClipPlaneMethod and NudgeClipPlaneOffset.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.NudgeClipPlane")]
        [Category("Cross Sections")]
        [DisplayName("Correct section plane for rendering artifacts")]
        [Description("When this setting is enabled, the clipping plane will be offset slightly so that any objects in the same plane will be displayed correctly.")]
        [DefaultSettingValue("false")]
        [RefreshProperties(RefreshProperties.All)]
        [UserScopedSetting]
        [Browsable(true)]
        public bool NudgeClipPlane
        {
            get { return (bool)this["NudgeClipPlane"]; }
            set
            {
                this["NudgeClipPlane"] = value;
                // The method option is flagged browsable exactly when nudging is switched on.
                ChangeBrowsableState("NudgeClipPlaneMethod", value);
                // Turning nudging off hides the offset directly. Turning it on goes through the
                // NudgeClipPlaneMethod setter, which flags the offset from the method. Because
                // that forces Automatic, any stored ByOffset choice is replaced every time this is
                // set to true, even if it was already true, and the offset stays hidden until
                // ByOffset is chosen again.
                if (!value)
                {
                    ChangeBrowsableState("NudgeClipPlaneOffset", false);
                }
                else
                    NudgeClipPlaneMethod = NudgeClipPlaneMethodType.Automatic;
            }
        }

        /// <summary>
        /// Declared Browsable(false); its visibility at run time comes from the constructor and the
        /// NudgeClipPlane setter. It also carries RefreshProperties.All so that switching methods
        /// re-shows or hides the offset.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.NudgeClipPlaneMethod")]
        [Category("Cross Sections")]
        [DisplayName("Correct section plane for rendering artifacts - Method")]
        [Description("Specifies the method to correct the section plane for objects drawn in the same plane.")]
        [DefaultSettingValue("Automatic")]
        [UserScopedSetting]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(false)]
        public NudgeClipPlaneMethodType NudgeClipPlaneMethod
        {
            get { return (NudgeClipPlaneMethodType)this["NudgeClipPlaneMethod"]; }
            set
            {
                this["NudgeClipPlaneMethod"] = value;
                // Only Automatic and ByOffset change the offset flag; any other value leaves the
                // flag as it was.
                switch (value)
                {
                    case NudgeClipPlaneMethodType.Automatic:
                        ChangeBrowsableState("NudgeClipPlaneOffset", false);
                        break;
                    case NudgeClipPlaneMethodType.ByOffset:
                        ChangeBrowsableState("NudgeClipPlaneOffset", true);
                        break;
                }
            }
        }

        /// <summary>
        /// The value is stored without any sign or range check. It is shown only while nudging is
        /// on and the method is ByOffset.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.NudgeClipPlaneOffset")]
        [Category("Cross Sections")]
        [DisplayName("Correct section plane for rendering artifacts - Offset")]
        [Description("Specifies the offset in meters to correct the section plane for objects drawn in the same plane.")]
        [DefaultSettingValue("0.00001")]
        [UserScopedSetting]
        [Browsable(false)]
        public double NudgeClipPlaneOffset
        {
            get { return (double)this["NudgeClipPlaneOffset"]; }
            set { this["NudgeClipPlaneOffset"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.CrossSectionCapColor")]
        [Category("Cross Sections")]
        [DisplayName("Cross-section cap color")]
        [Description("The color to use for cross-section caps.")]
        [DefaultSettingValue("-7876870")]
        [UserScopedSetting]
        [Browsable(true)]
        public Color CrossSectionCapColor
        {
            get { return (Color)this["CrossSectionCapColor"]; }
            set { this["CrossSectionCapColor"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.UsePartOccurrenceColor")]
        [Category("Cross Sections")]
        [DisplayName("Use part occurrence color for cross-section caps")]
        [Description("When this setting is enabled, the part's occurrence color will be used for the cross-section cap.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool UsePartOccurrenceColor
        {
            get { return (bool)this["UsePartOccurrenceColor"]; }
            set { this["UsePartOccurrenceColor"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.CompressClippingPlaneCaps")]
        [Category("Cross Sections")]
        [DisplayName("Compress cross-section caps")]
        [Description("Reduce file size by compressing cross-section caps")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool CompressClippingPlaneCaps
        {
            get { return (bool)this["CompressClippingPlaneCaps"]; }
            set { this["CompressClippingPlaneCaps"] = value; }
        }

        /// <summary>
        /// PmiColor and EnablePmiColor are declared Browsable(false), and nothing in this class
        /// changes their flag. Both carry the same display name, GD&amp;T Color.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.PmiColor")]
        [Category("Appearance")]
        [DisplayName("GD&T Color")]
        [Description("The color of GD&T exported to the PDF.")]
        [DefaultSettingValue("-15724528")]
        [UserScopedSetting]
        [Browsable(false)]
        public Color PmiColor
        {
            get { return (Color)this["PmiColor"]; }
            set { this["PmiColor"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Pdf.EnablePmiColor")]
        [Category("Appearance")]
        [DisplayName("GD&T Color")]
        [Description("Enable GD&T color to be overriden.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(false)]
        public bool EnablePmiColor
        {
            get { return (bool)this["EnablePmiColor"]; }
            set { this["EnablePmiColor"] = value; }
        }

        /// <summary>
        /// Edited through DocumentPropertiesEditor. AcceptVisitor looks up this property's
        /// PreferenceKeyAttribute by the literal name "DocumentProperties", so renaming the
        /// property affects that lookup.
        /// </summary>
        [Editor(typeof(DocumentPropertiesEditor), typeof(UITypeEditor))]
        [PreferenceKey(DocumentPropertiesKey)] 
        [Category("General")]
        [DisplayName("Content Properties")]
        [Description("Set custom properties at the content level. This data can be viewed by opening the PDF and can also be extracted with the Selmevex Core SDK.")]
        [DefaultSettingValue("")]
        [UserScopedSetting]
        [Browsable(true)]
        public NameValuePairs DocumentProperties
        {
            get { return (NameValuePairs)this["DocumentProperties"]; }
            set { this["DocumentProperties"] = value; }
        }

        /// <summary>
        /// Null stored values are replaced with new empty instances before visiting, so the visitor
        /// never receives null. After each visit, the object is assigned back through its setter,
        /// which stores it in the indexer again under its property name.
        /// </summary>
        public override void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor) 
        { 
            // Only the entry under "DocumentProperties" is read from this dictionary; the
            // Dictionary indexer throws KeyNotFoundException if that key is absent.
            Dictionary<string,PreferenceKeyAttribute> keys = PreferenceOptionMapper.GetKeys(this);

            //did these because we aren't allowing for this to be null.
            if (TemplateSettings == null) this.TemplateSettings = new PdfTemplateSettings();
            PdfTemplateSettings templateSettings = TemplateSettings;
            // The template settings visit receives no preference key, unlike the document
            // properties visit below, which is given its PreferenceKeyAttribute.
            templateSettings.AcceptVisitor(owningActionInfo, formatId, visitor);
            TemplateSettings = templateSettings;

            if (DocumentProperties == null) this.DocumentProperties = new NameValuePairs();
            NameValuePairs documentProperties = this.DocumentProperties;
            documentProperties.AcceptVisitor(owningActionInfo, formatId, visitor, keys["DocumentProperties"]);
            this.DocumentProperties = documentProperties;
        }
    }
}
