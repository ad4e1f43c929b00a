/*
 * Holds the protocol version; callers embed this const's value when compiled.
 */
namespace Ixnonex.Revit.RemoteTools;

internal static class RemoteToolProtocol
{
    public const int CurrentVersion = 1;
}
