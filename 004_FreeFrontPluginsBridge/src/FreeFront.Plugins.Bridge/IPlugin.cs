using Microsoft.Extensions.DependencyInjection;

namespace FreeFront.Plugins.Bridge;

/// <summary>
/// Интерфейс плагина. Остальные свойства плагина читаются по имени.
/// </summary>
public interface IPlugin
{
    void Initialize(IServiceCollection services, IApplicationService appService);
}
