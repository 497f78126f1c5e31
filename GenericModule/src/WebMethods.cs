/*
 * Exposes the module's config import and reload as permission-gated JSON web methods, and
 * publishes the console's user actions, all by delegating to ModuleMain.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace GenericModule
{
	internal class WebMethods : WebMethodsBase, ICustomUserActions
	{
		public enum GenericConfigPermissions
		{
			ImportConfig = 0,
			[Description("Development: Reloads this module's configuration from disk and re-applies message handlers.")]
			ReloadGenericConfig = 1,
		}

		private readonly ModuleMain module;
		/// <summary>
		/// Inverts UserActions so its values become keys; ToDictionary throws if two actions share
		/// a value.
		/// </summary>
		public Dictionary<string, string> CustomActions => module.settings.Console.UserActions.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
		public WebMethods(ModuleMain module)
		{
			this.module = module;
		}

		[JSONMethod, RequiresPermissions(GenericConfigPermissions.ImportConfig)]
		public IDictionary<string, string> ImportConfig(string filename)
		{
			return module.ImportMetaconfigs(filename);
		}

		[JSONMethod, RequiresPermissions(GenericConfigPermissions.ReloadGenericConfig)]
		public void ReloadGenericConfig()
		{
			module.ReloadConfig();
		}
	}
}
