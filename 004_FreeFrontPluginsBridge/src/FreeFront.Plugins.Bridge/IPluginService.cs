namespace FreeFront.Plugins.Bridge;

/// <summary>
/// Целевой интерфейс плагинов в приложении.
/// </summary>
public interface IPluginService
{
}
