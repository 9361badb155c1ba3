/*
 * Enumerates three log severities, Info, Warn and Error, valued 0 to 2.
 */
namespace FreeFront.Services;

public enum LogType
{
    Info = 0,
    Warn = 1,
    Error = 2,
}
