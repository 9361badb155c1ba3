/*
 * Aligns each generated Swagger operation with API Explorer metadata. It marks deprecated
 * operations, removes response media types the action does not declare, and fills in parameter
 * descriptions, defaults and required flags.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Text.Json;

namespace FreeFront.Swagger;

/// <summary>
/// Фильтр операций Swagger, задающий значения по умолчанию.
/// </summary>
public class SwaggerDefaultValues : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var apiDescription = context.ApiDescription;

        operation.Deprecated |= apiDescription.IsDeprecated();

        foreach (var responseType in context.ApiDescription.SupportedResponseTypes)
        {
            // Responses are keyed by status code text, e.g. 200 becomes "200", or by "default".
            var responseKey = responseType.IsDefaultResponse ? "default" : responseType.StatusCode.ToString();
            var response = operation.Responses[responseKey];

            foreach (var contentType in response.Content.Keys)
            {
                // A content type is kept only if some declared response format names it.
                if (responseType.ApiResponseFormats.All(x => x.MediaType != contentType))
                {
                    response.Content.Remove(contentType);
                }
            }
        }

        if (operation.Parameters == null)
        {
            return;
        }

        foreach (var parameter in operation.Parameters)
        {
            // First throws when a parameter has no API description with the same name.
            var description = apiDescription.ParameterDescriptions.First(p => p.Name == parameter.Name);

            parameter.Description ??= description.ModelMetadata?.Description;

            // A default is set only when none exists and the value is neither null nor DBNull. The
            // model type from metadata then drives its JSON serialization.
            if (parameter.Schema.Default == null && description.DefaultValue != null && description.DefaultValue is not DBNull && description.ModelMetadata is ModelMetadata modelMetadata)
            {
                var json = JsonSerializer.Serialize(description.DefaultValue, modelMetadata.ModelType);
                parameter.Schema.Default = OpenApiAnyFactory.CreateFromJson(json);
            }

            // With |= a parameter stays required if either source marks it so.
            parameter.Required |= description.IsRequired;
        }
    }
}
