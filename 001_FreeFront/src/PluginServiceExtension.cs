/*
 * Scans the Plugins folder under the content root at startup and reconciles each DLL with its
 * database record. A file whose record is flagged for removal is deleted together with that
 * record. Every other file is loaded into its own collectible AssemblyLoadContext, kept in
 * PluginsService.AssemblyLoadContexts. An unknown file gets a new, disabled record filled from its
 * IPlugin class. An enabled known file is added to MVC, its middleware type is recorded, its
 * Initialize method runs against the service collection, and an admin page may be created.
 * Failures are printed per file and the scan goes on.
 */
using FreeFront.DataBase;
using FreeFront.Models;
using FreeFront.Plugins.Bridge;
using FreeFront.Services;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;

namespace FreeFront;

/// <summary>
/// Расширение для служб плагинов.
/// </summary>
public static class PluginServiceExtension
{
    /// <summary>
    /// Инициализация плагинов.
    /// </summary>
    /// <param name="services"></param>
    /// <param name="env"></param>
    /// <returns></returns>
    public static IServiceCollection LoadPlugins(this IServiceCollection services, IWebHostEnvironment env)
    {
        // Without this folder nothing is loaded and the collection is returned unchanged.
        var pluginFolder = new DirectoryInfo(Path.Combine(env.ContentRootPath, "Plugins"));

        if (pluginFolder.Exists)
        {
            var pluginFiles = pluginFolder.GetFiles("*.dll");

            foreach (var pluginFile in pluginFiles)
            {
                // Each file has its own try block, so an error in one plugin is printed and the
                // next file is still processed.
                try
                {
                    //проверяем что плагин может быть удалён.
                    using (var dbContext = new AppDbContext())
                    {
                        // Records are matched by file name only, not by full path.
                        var plugin = dbContext.Plugins.AsNoTracking().FirstOrDefault(x => x.FileName == pluginFile.Name);
                        if (plugin != null && plugin.ItsNeedRemove)
                        {
                            var success = false;
                            // Up to three attempts are made, each failure logged and followed by a
                            // two-second pause. If all three fail, the file falls through and is
                            // loaded like any other.
                            for (var attempt = 0; attempt < 3 && !success; attempt++)
                            {
                                try
                                {

                                    // The path stored in the record is deleted, which need not be
                                    // the same as pluginFile.FullName.
                                    File.Delete(plugin.PluginPath);
                                    dbContext.Plugins.Remove(plugin);
                                    dbContext.SaveChanges();
                                    success = true;
                                    LogService.Add($"Плагин удалён:  {plugin.Name}", LogType.Info, "System");
                                }
                                catch (Exception ex)
                                {
                                    LogService.Add($"При удалении плагина произошла ошибка:  {plugin.Name} {ex.Message}", LogType.Info, "System");
                                    Thread.Sleep(2000);
                                }
                            }

                            // A removed plugin is skipped, so no load context is created for it.
                            if (success)
                                continue;
                        }
                    }

                    // A fresh GUID names the context on each start, and true makes it collectible.
                    var assemblyLoadContext = new AssemblyLoadContext(Guid.NewGuid().ToString(), true);

                    // The context is added to the shared list before loading, so it stays there
                    // even if LoadFromAssemblyPath throws.
                    PluginsService.AssemblyLoadContexts.Add(assemblyLoadContext);
                    var assembly = assemblyLoadContext.LoadFromAssemblyPath(pluginFile.FullName);

                    var part = new AssemblyPart(assembly);

                    using (var dbContext = new AppDbContext())
                    {
                        var plugin = dbContext.Plugins.AsNoTracking().FirstOrDefault(x => x.FileName == pluginFile.Name);

                        // On the first sighting of a file only its metadata is read and it is
                        // saved disabled. Its controllers and Initialize are wired in only on a
                        // later start with ItsEnable set.
                        if (plugin == null)
                        {
                            plugin = new Plugin();

                            // The interface is matched by simple name, so an IPlugin from another
                            // load context still matches. SingleOrDefault throws when two classes
                            // implement it, and the outer catch reports the file. If none does, no
                            // record is written and the file counts as new again on the next
                            // start.
                            var type = assembly.GetTypes().SingleOrDefault(t => t.GetInterface(nameof(IPlugin)) != null);

                            if (type != null)
                            {
                                var obj = Activator.CreateInstance(type);

                                var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);


                                plugin.ItsEnable = false;
                                plugin.Context = assemblyLoadContext.Name.ToString();
                                plugin.PluginPath = pluginFile.FullName;
                                plugin.FileName = pluginFile.Name;
                                // Each value is read by property name; a missing property or a
                                // null value becomes an empty string, e.g. a plugin with no Author
                                // gets Author "".
                                plugin.Name = (props.FirstOrDefault(x => x.Name == "Name")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.Author = (props.FirstOrDefault(x => x.Name == "Author")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.ButtonTitle = (props.FirstOrDefault(x => x.Name == "ButtonTitle")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.Description = (props.FirstOrDefault(x => x.Name == "Description")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.LinkName = (props.FirstOrDefault(x => x.Name == "LinkName")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.SiteUrl = (props.FirstOrDefault(x => x.Name == "SiteUrl")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.TypePlugin = (props.FirstOrDefault(x => x.Name == "TypePlugin")?.GetValue(obj))?.ToString() ?? string.Empty;
                                plugin.Version = (props.FirstOrDefault(x => x.Name == "Version")?.GetValue(obj))?.ToString() ?? string.Empty;

                                dbContext.Plugins.Add(plugin);
                                dbContext.SaveChanges();
                                LogService.Add($"Добавлен новый плагин: {pluginFile.Name}", LogType.Info, "System");
                            }
                        }
                        else
                        {
                            // Only enabled plugins run code here; disabled ones just have their
                            // context name refreshed.
                            if (plugin.ItsEnable)
                            {
                                // Adding the assembly as an application part lets MVC discover its
                                // controllers and views.
                                services
                                .AddControllersWithViews()
                                .ConfigureApplicationPartManager(apm => apm.ApplicationParts.Add(part));

                                // As with IPlugin, two middleware classes make SingleOrDefault
                                // throw and the whole file fails.
                                var type = assembly.GetTypes().SingleOrDefault(t => t.GetInterface(nameof(IPluginMiddleware)) != null);

                                if (type != null)
                                {
                                    PluginsService.PluginsMiddleware.Add(type);
                                }

                                var typePlugin = assembly.GetTypes().SingleOrDefault(t => t.GetInterface(nameof(IPlugin)) != null);

                                if (typePlugin != null)
                                {
                                    var obj = Activator.CreateInstance(typePlugin);

                                    // Initialize receives the application's service collection, so
                                    // a plugin can add its own registrations to it.
                                    var method = typePlugin.GetMethod(nameof(IPlugin.Initialize), BindingFlags.Instance | BindingFlags.Public);
                                    method.Invoke(obj, [services, new ApplicationService()]);

                                    //коллекция публичных свойств у класса IPlugin
                                    var props = typePlugin.GetProperties(BindingFlags.Instance | BindingFlags.Public);

                                    // The context name changes on every start, so it is written
                                    // back each time.
                                    plugin.Context = assemblyLoadContext.Name.ToString();

                                    var value = (props.FirstOrDefault(x => x.Name == "PluginPageContent")?.GetValue(obj))?.ToString() ?? string.Empty;

                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        // A page is made only when the plugin returns page content
                                        // and its stored TypePlugin names one of the two
                                        // page-showing PluginType values.
                                        if ((plugin.TypePlugin == PluginType.ConfigAndPageShow.ToString() || plugin.TypePlugin == PluginType.PageShow.ToString()))
                                        {
                                            // The URL is built from the record id, e.g. id 5 gives
                                            // /admin/plugins/5.
                                            var pluginPageUrl = $"/admin/plugins/{plugin.Id}";

                                            var existedPost = dbContext.Posts.AsNoTracking().FirstOrDefault(x => x.Url == pluginPageUrl);
                                            // An existing post at that URL is left as it is, so
                                            // new page content from a plugin does not replace it.
                                            if (existedPost == null)
                                            {
                                                existedPost = new Post()
                                                {
                                                    CommentsEnable = false,
                                                    Content = value,
                                                    Description = plugin.Description,
                                                    ItsAuthorizeOnly = true,
                                                    ItsSystemPage = true,
                                                    ItsVerify = true,
                                                    ItsPublic = true,
                                                    Layout = "_layoutAdmin",
                                                    Title = "Плагин: " + plugin.Name,
                                                    Roles = UserRoles.admin.ToString(),
                                                    Url = pluginPageUrl
                                                };

                                                dbContext.Posts.Add(existedPost);
                                            }
                                        }
                                    }

                                    // This SaveChanges also stores the post added above.
                                    dbContext.Plugins.Update(plugin);
                                    dbContext.SaveChanges();

                                    LogService.Add($"Подключен плагин и активирован:  {pluginFile.Name}", LogType.Info, "System");
                                }
                                else
                                {
                                    LogService.Add($"Не удалось найти класс плагина:  {pluginFile.Name}", LogType.Error, "System");
                                }
                            }
                            else
                            {
                                // Disabled plugins still get a loaded context; only its new name
                                // is saved.
                                plugin.Context = assemblyLoadContext.Name.ToString();
                                dbContext.Plugins.Update(plugin);
                                dbContext.SaveChanges();
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("При подключении плагина возникла ошибка: " + pluginFile.Name + " \t " + ex.Message);
                    Console.WriteLine(ex.StackTrace ?? "");
                }
            }
        }

        return services;
    }
}
