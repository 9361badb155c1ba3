/*
 * Implements IApplicationService by delegating to the static SettingsService and LogService,
 * giving plugins the content path and info-level logging.
 */
using FreeFront.Plugins.Bridge;

namespace FreeFront.Services;

/// <summary>
/// Сервис приложения для плагинов.
/// </summary>
public class ApplicationService : IApplicationService
{
    /// <summary>
    /// Evaluated on each access rather than cached.
    /// </summary>
    public string GetContentPath => SettingsService.GetContentPath;

    public void LogAddInfo(string message)
    {
        // Every message is logged as Info with source "System", whichever plugin calls it.
        LogService.Add(message, LogType.Info, "System");
    }
}
