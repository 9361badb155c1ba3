namespace FreeFront.Plugins.Bridge;

/// <summary>
/// Метка middleware плагина, подключаемого приложением при старте.
/// </summary>
public interface IPluginMiddleware
{
}
