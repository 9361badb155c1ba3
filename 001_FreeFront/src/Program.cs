/*
 * Starts the site. Settings are loaded and given the content and web roots, the database is
 * created if absent, and the user, post and category services are initialized, all before services
 * are registered and the pipeline is built. Each request then passes routing, optional CORS,
 * authentication, authorization, the view and static-page middleware, and finally each middleware
 * type listed by plugins.
 */
using Asp.Versioning;
using FreeFront;
using FreeFront.DataBase;
using FreeFront.Filters;
using FreeFront.Middleware;
using FreeFront.Plugins.Bridge;
using FreeFront.Services;
using FreeFront.Swagger;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.SwaggerGen;

var builder = WebApplication.CreateBuilder(args);

SettingsService.Init();
SettingsService.GetContentPath = builder.Environment.ContentRootPath;
SettingsService.GetWwwRootPath = builder.Environment.WebRootPath;

using (AppDbContext db = new AppDbContext())
{
    // EnsureCreated builds the schema only when the database does not exist yet, and the context
    // is disposed right after.
    db.Database.EnsureCreated();
}
UsersService.Init();
PostService.Init();
PostCategoriesService.Init();

var services = builder.Services;
services.AddDbContext<AppDbContext>();
services.AddSingleton(services);
services.AddSingleton<IApplicationService, ApplicationService>();
services.AddTransient<StaticPagesMiddleware>();
services.AddControllersWithViews(options => options.Filters.Add<ExceptionFilter>());
services.AddAuthentication("Cookies").AddCookie("Cookies");
services.AddApiVersioning(options =>
{
    options.DefaultApiVersion = new ApiVersion(1, 0);
    options.AssumeDefaultVersionWhenUnspecified = true;
}).AddMvc().AddApiExplorer(options =>
{
    // This format turns version 1.0 into the group "v1", so the Swagger UI endpoint below becomes
    // /swagger/v1/swagger.json.
    options.GroupNameFormat = "'v'VVV";
    options.SubstituteApiVersionInUrl = true;
});
services.AddTransient<IConfigureOptions<SwaggerGenOptions>, ConfigureSwaggerOptions>();
services.AddSwaggerGen(options => options.OperationFilter<SwaggerDefaultValues>());
services.InitializationCORS("CorsSpecific");
services.LoadPlugins(builder.Environment);

var app = builder.Build();

app.UseStatusCodePagesWithReExecute("/system/error/{0}");
app.UseStaticFiles();
app.UseSwagger();
app.UseSwaggerUI(options =>
{
    foreach (var description in app.DescribeApiVersions())
    {
        options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", description.GroupName);
    }
});
app.UseRouting();
// CORS is decided once, from the APIEnableCORS setting as read at startup.
if (SettingsService.GetBool("APIEnableCORS"))
{
    app.UseCors("CorsSpecific");
}
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<ViewsMiddleware>();
app.UseMiddleware<StaticPagesMiddleware>();
foreach (var type in PluginsService.PluginsMiddleware)
{
    app.UseMiddleware(type);
}
app.MapControllers();
app.MapControllerRoute("default", "{controller}/{action}/{id?}");

app.Run();
