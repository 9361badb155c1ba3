/*
 * Enumerates four message kinds with explicit values 0 through 3.
 */
namespace FreeFront.Controllers;

public enum MessageType
{
    success = 0,
    danger = 1,
    error = 2,
    dark = 3,
}
