using FreeFront.Plugins.Bridge;

namespace FreeFront.Logs;

/// <summary>
/// Целевой интерфейс плагинов в приложении
/// </summary>
public class PluginService : IPluginService
{
    /// <summary>
    /// Holds no state, so one singleton instance serves every request.
    /// </summary>
    public string Test()
    {
        return "Tested!";
    }
}
