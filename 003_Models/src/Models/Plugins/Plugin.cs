/*
 * Describes one plugin record: name, file name, path, context, author, button title, description,
 * link name, site URL, type and version as non-null strings defaulting to empty, plus enable and
 * removal flags.
 */
namespace FreeFront.Models
{
    public class Plugin
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string PluginPath { get; set; } = string.Empty;
        public string Context { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string ButtonTitle { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string LinkName { get; set; } = string.Empty;
        public string SiteUrl { get; set; } = string.Empty;
        /// <summary>
        /// A plain string rather than the PluginType enum, so any text can be stored.
        /// </summary>
        public string TypePlugin { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public bool ItsEnable { get; set; }
        public bool ItsNeedRemove { get; set; }
    }
}
