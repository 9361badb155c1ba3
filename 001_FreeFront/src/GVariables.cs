namespace FreeFront;

/// <summary>
/// Version is substituted for {set global-version} and shown in the debug block by
/// StaticPagesMiddleware.
/// </summary>
public static class GVariables
{
    /// <summary>
    /// Версия приложения
    /// </summary>
    public static string Version = "1.0.0";
}
