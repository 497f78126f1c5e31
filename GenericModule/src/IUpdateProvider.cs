/*
 * Contract for applying settings updates, returning a RunningTask for the work.
 */
using ModuleShared;
using System.Collections.Generic;

namespace GenericModule
{
 internal interface IUpdateProvider
 {
  RunningTask Update(IDictionary<string, string> settingBacking, GenericModuleConfig settings);
 }
}
