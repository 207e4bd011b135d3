/*
 * Declares three user-scoped boolean export options, each stored through the base class indexer
 * under its own property name and tagged with a dotted preference key plus the category, display
 * name and description shown to users. Only SoftwareStippling is explicitly marked browsable. The
 * text in DefaultSettingValue supplies the value used before a user sets one.
 */
using System.Configuration;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public class PrcExportPreferences : CoreApplicationSettings
	{
		[PreferenceKey( "Selmevex.Core.CadAdapter.Export.Prc.CompressMesh" )]
		[System.ComponentModel.Category("General")]
		[System.ComponentModel.DisplayName("Apply lossy compression to the 3D Tessellated Brep")]
		[System.ComponentModel.Description("When this setting is enabled, the PRC file size is compressed at the expense of model accuracy, i.e. 3D measurements will be less precise.")]
		[DefaultSettingValue( "false" )]
		[UserScopedSetting]
		public bool CompressMesh
		{
			// The getter casts whatever the indexer holds under "CompressMesh" straight to bool,
			// so the getter and setter keys must stay identical; changing only one would read and
			// write different entries.
			get { return (bool)this[( "CompressMesh" )]; }
			set { this[( "CompressMesh" )] = value; }
		}

		[PreferenceKey( "Selmevex.Core.CadAdapter.Export.Prc.CompressBrep" )]
		[System.ComponentModel.Category("General")]
		[System.ComponentModel.DisplayName("Apply lossy compression to the 3D Brep")]
		[System.ComponentModel.Description("When this setting is enabled, the PRC file size is compressed at the expense of model brep accuracy.")]
		[DefaultSettingValue( "true" )]
		[UserScopedSetting]
		public bool CompressBrep
		{
			// CompressBrep is the only one of these three options whose default is true, so brep
			// compression is on unless a user turns it off.
			get { return (bool)this[( "CompressBrep" )]; }
			set { this[( "CompressBrep" )] = value; }
		}

		[PreferenceKey( "Selmevex.Core.CadAdapter.Export.Prc.SoftwareStippling" )]
		[System.ComponentModel.Category("General")]
		[System.ComponentModel.DisplayName("Software stippling for supplemental curves")]
		[System.ComponentModel.Description("Please note that when this setting is enabled, the published PDF file size may slightly increase when the design geometry includes many stippled supplemental curve entities.")]
		[DefaultSettingValue( "false" )]
		[UserScopedSetting]
		[System.ComponentModel.Browsable(true)]
		public bool SoftwareStippling
		{
			get { return ( bool )this[( "SoftwareStippling" )]; }
			set { this[( "SoftwareStippling" )] = value; }
		}

	}
}
