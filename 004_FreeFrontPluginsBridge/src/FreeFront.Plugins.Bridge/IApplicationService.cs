namespace FreeFront.Plugins.Bridge;

/// <summary>
/// Сервис приложения, доступный плагинам.
/// </summary>
public interface IApplicationService
{
    string GetContentPath { get; }

    void LogAddInfo(string message);
}
