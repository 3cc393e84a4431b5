/*
 * Declares a callback signature taking a message string and an identifier string.
 */
namespace Tortador.Toolbox.Logic
{
    public delegate void RemoteChange(string message, string identifier);
}
