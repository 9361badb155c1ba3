/*
 * Describes the logs plugin to the host through IPlugin metadata. Initialize loads the plugin's
 * HTML page and registers PluginService as the singleton IPluginService. LogsController takes that
 * service in its constructor.
 */
using System;
using System.IO;
using FreeFront.Plugins.Bridge;
using Microsoft.Extensions.DependencyInjection;

namespace FreeFront.Logs;
public class Plugin : IPlugin
{
    //реализация IPlugin
    public string Name
    {
        get { return "FreeFront.Logs"; }
    }

    public string Description
    {
        get { return "Плагин для удобного просмотра и управления логами приложения"; }
    }

    public string Version
    {
        get { return ("0.1"); }
    }

    public string SiteUrl
    {
        get { return "https://cms-site.example"; }

    }

    public string LinkName
    {
        get { return "Логи приложения"; }
    }

    /// <summary>
    /// Stays empty until Initialize reads the page, and stays empty if that read fails.
    /// </summary>
    private string _pluginPageContent = string.Empty;

    public string PluginPageContent 
    {
        get { return _pluginPageContent;} 
        set{ _pluginPageContent = value; }
    }

    public PluginType TypePlugin 
    {
        get { 
            return PluginType.Administration; 
        } 
    }

    public string Author 
    { 
        get { return "@plugin_author"; } 
    }

    public string ButtonTitle { get { return "Смотреть логи"; } }
    public string UrlApiService
    {
        get { return string.Empty; }
    }


    /// <summary>
    /// The page is read before the service is registered. A read error is caught, so registration
    /// still happens.
    /// </summary>
    public void Initialize(IServiceCollection services, IApplicationService appService)
    {
        appService.LogAddInfo("Инициализация плагина: " + Name);

        // The page is expected at Plugins/FreeFront.Logs.html under the content path.
        string viewFile = Path.Combine(appService.GetContentPath, "Plugins", "FreeFront.Logs.html");

        try
        {
            PluginPageContent = File.ReadAllText(viewFile);
        }
        catch (Exception ex)
        {
            // The failure is logged through LogAddInfo, not thrown, so startup goes on with empty
            // page content.
            appService.LogAddInfo("Не удалось прочитать страницу плагина: " + ex.Message);
        }

        
        // Добавление сервиса во время запуска.
        services.AddSingleton<IPluginService, PluginService>();
    }

}
