/*
 * Adds two user-scoped import options to the inherited preferences: a GD&T import scope typed as
 * EScope, defaulting to "TopLevel", and a boolean for ignoring suppressed entities, defaulting to
 * false.
 */
using System.Configuration;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public class PrcImportPreferences : CadFileFormatNonParasolidPreferencesWithHoopsTessellation
	{
		[PreferenceKey( "Selmevex.Core.CadAdapter.Import.PmiScope" )]
		[System.ComponentModel.Category("Import Preferences")]
		[System.ComponentModel.DisplayName("Import GD&T")]
		[System.ComponentModel.Description("Specifies whether to import GD&T data from top level component or all components or none.")]
		[DefaultSettingValue( "TopLevel" )]
		[UserScopedSetting]

		public EScope PmiImportScope
		{
			// The getter casts the stored value to EScope, so the "TopLevel" default text is
			// expected to match an EScope member name.
			get { return (EScope)this[("PmiImportScope")]; }
			set { this[("PmiImportScope")] = value; }
		}

		[PreferenceKey( "Selmevex.Core.CadAdapter.Import.IgnoreSuppressedEntities" )]
		[System.ComponentModel.Category("Import Preferences")]
		[System.ComponentModel.DisplayName("Ignore Suppressed Entities")]
		[System.ComponentModel.Description("Some files may contain suppressed entities that are not required.")]
		[DefaultSettingValue( "false" )]
		[UserScopedSetting]
		public bool ImportIgnoreSuppressedEntities
		{
			get { return (bool)this[( "ImportIgnoreSuppressedEntities" )]; }
			set { this[( "ImportIgnoreSuppressedEntities" )] = value; }
		}
	}
}
