using ModuleShared;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Plugin settings.
    /// </summary>
    public class Settings : SettingStore
    {
    }
}
