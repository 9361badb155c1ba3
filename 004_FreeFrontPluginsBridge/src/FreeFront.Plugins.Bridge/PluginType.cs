/*
 * Lists three plugin kinds: administration, page display, or configuration plus page display.
 */
namespace FreeFront.Plugins.Bridge;

public enum PluginType
{
    Administration,
    PageShow,
    ConfigAndPageShow,
}
