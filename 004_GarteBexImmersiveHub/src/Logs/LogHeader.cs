/*
 * Log line levels, plus special entries for blank lines and memory.
 */
namespace GarteBex.Immersive.Hub.Logs;

public enum LogHeader
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
    None,
    EmptyLine, //It is to print an empty line in log file
    Memory,
}
