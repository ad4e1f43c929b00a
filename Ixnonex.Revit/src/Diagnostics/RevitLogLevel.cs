/*
 * Severity levels whose implicit values run from Trace = 0 to None = 5.
 */
namespace Ixnonex.Revit.Diagnostics;

internal enum RevitLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    None
}
