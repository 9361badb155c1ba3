/*
 * Registers a CORS policy under the caller's name when the APIEnableCORS setting is true;
 * otherwise no CORS services are added at all.
 */
using FreeFront.Services;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace FreeFront;

/// <summary>
/// Расширение CORS.
/// </summary>
public static class ServiceCorsExtension
{
    /// <summary>
    /// Инициализация разрешения CORS.
    /// </summary>
    /// <param name="services"></param>
    /// <param name="corsSpecific"></param>
    /// <returns></returns>
    public static IServiceCollection InitializationCORS(this IServiceCollection services, string corsSpecific)
    {
        //Включено ли кросс-запросы
        var enableCorsAPI = SettingsService.GetBool("APIEnableCORS");

        if (enableCorsAPI)
        {
            LogService.Add("Кросс-доменные запросы включены.", LogType.Warn, "System");

            // The origins setting is read once here and captured by the policy lambda below.
            var corsOriginsString = SettingsService.GetValue("APICORSOrigins");
            //Если указаны конкретные домены
            services.AddCors(options =>
            {
                options.AddPolicy(name: corsSpecific,
                                  policy =>
                                  {
                                      if (string.IsNullOrEmpty(corsOriginsString))
                                      {
                                          policy.AllowAnyOrigin();
                                      }
                                      else
                                      {
                                          var origins = corsOriginsString.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                                          policy.WithOrigins(origins);
                                      }
                                  });
            });
        }

        return services;
    }
}
