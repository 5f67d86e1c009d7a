/*
 * Exposes one JSON web method, gated by the ImportConfig permission, that imports configuration
 * from a named file.
 */
using ModuleShared;
using System.Collections.Generic;

namespace GenericModule
{
	class WebMethods : WebMethodsBase
	{
		private readonly ModuleMain module;

		public enum GenericConfigPermissions
		{
			ImportConfig
		}

		public WebMethods(ModuleMain module)
		{
			this.module = module;
		}

		[JSONMethod]
		[RequiresPermissions(GenericConfigPermissions.ImportConfig)]
		public IDictionary<string, string> ImportConfig(string filename)
		{
			// The module's result dictionary is returned unchanged.
			return module.ImportMetaconfigs(filename);
		}
	}
}
