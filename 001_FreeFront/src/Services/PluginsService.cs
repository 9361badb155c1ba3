using FreeFront.Plugins.Bridge;
using System;
using System.Collections.Generic;
using System.Runtime.Loader;

namespace FreeFront.Services;

/// <summary>
/// Сервис плагинов.
/// </summary>
public class PluginsService
{
    /// <summary>
    /// Коллекция подключенных плагинов.
    /// </summary>
    public static List<IPlugin?> PluginsCollection = new List<IPlugin>();
    /// <summary>
    /// Коллекция загрузочных контектов плагинов.
    /// </summary>
    public static List<AssemblyLoadContext?> AssemblyLoadContexts = new List<AssemblyLoadContext>();

    /// <summary>
    /// Коллекция middleware плагинов.
    /// </summary>
    public static List<Type> PluginsMiddleware = new List<Type>();

}
