using Asp.Versioning.ApiExplorer;
using FreeFront.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FreeFront.Swagger;

/// <summary>
/// Настройка SwaggerGenOptions.
/// </summary>
public class ConfigureSwaggerOptions : IConfigureOptions<SwaggerGenOptions>
{
    private readonly IApiVersionDescriptionProvider _provider;

    /// <summary>
    /// Инициализация класса ConfigureSwaggerOptions.
    /// </summary>
    /// <param name="provider"></param>
    public ConfigureSwaggerOptions(IApiVersionDescriptionProvider provider) => _provider = provider;

    /// <summary>
    /// Configures the Swagger generation options.
    /// </summary>
    /// <param name="options">The options instance to configure.</param>
    /// <remarks>This implementation can be used to automatically generate Swagger documents for each discovered API version.</remarks>
    public void Configure(SwaggerGenOptions options)
    {
        // add a swagger document for each discovered API version
        // note: you might choose to skip or document deprecated API versions differently
        foreach (var description in _provider.ApiVersionDescriptions)
        {
            // There is one document per discovered version, keyed by its group name. The UI
            // endpoints must use the same names.
            options.SwaggerDoc(description.GroupName, CreateInfoForApiVersion(description));
        }
    }

    private static OpenApiInfo CreateInfoForApiVersion(Asp.Versioning.ApiExplorer.ApiVersionDescription description)
    {
        //Параметры доступа к API.
        var info = new OpenApiInfo()
        {
            Title = SettingsService.GetValue("APITitle") ?? "",
            Version = description.ApiVersion.ToString(),
            Description = SettingsService.GetValue("APIDescription")
        };

        if (description.IsDeprecated)
        {
            // If APIDescription is null, the result is just this sentence with a leading space,
            // because concatenating null yields an empty string.
            info.Description += " This API version has been deprecated.";
        }

        return info;
    }
}
