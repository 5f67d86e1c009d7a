/*
 * Update sources implement Update, which takes the backing settings and config and returns a
 * RunningTask.
 */
using ModuleShared;
using System.Collections.Generic;
using static ModuleShared.DebugTools;

namespace GenericModule
{
	interface IUpdateProvider
	{
		RunningTask Update(IDictionary<string, string> settingBacking, GenericModuleConfig settings);
	}
}
