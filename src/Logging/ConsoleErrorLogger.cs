/*
 * Implements the error logger by writing each entry as a timestamped line: info and trace go to
 * standard output, and warnings and errors go to standard error. Overloads fill in
 * LogMetaData.None or the exception's message for omitted arguments, and all of them funnel into
 * Write.
 */
using TELTATRO.Common.Logging;

namespace TELTATRO.ServiceInfrastructure.Logging;

/// <summary>
/// Writes every entry as one line to the console, errors and warnings to standard error.
/// </summary>
public sealed class ConsoleErrorLogger : IErrorLogger
{
    public void AddToSystemLog(string message) => AddToSystemLog(message, LogMetaData.None);

    public void AddToSystemLog(string message, LogMetaData metaData) => Write(Console.Out, "INFO", message, metaData);

    public void AddToSystemLog(LogEntryTypes.TraceEventLog entry) => Write(Console.Out, "TRACE", entry.Message, entry.MetaData);

    public void AddWarningToErrorLog(string message) => AddWarningToErrorLog(message, LogMetaData.None);

    public void AddWarningToErrorLog(string message, LogMetaData metaData) => Write(Console.Error, "WARN", message, metaData);

    public void AddToErrorLog(Exception exception) => AddToErrorLog(exception, exception.Message, LogMetaData.None);

    public void AddToErrorLog(Exception exception, string message) => AddToErrorLog(exception, message, LogMetaData.None);

    public void AddToErrorLog(Exception exception, LogMetaData metaData) => AddToErrorLog(exception, exception.Message, metaData);

    /// <summary>
    /// The exception's full ToString text, including any stack trace, follows the message on new
    /// lines.
    /// </summary>
    public void AddToErrorLog(Exception exception, string message, LogMetaData metaData) =>
        Write(Console.Error, "ERROR", $"{message}{Environment.NewLine}{exception}", metaData);

    private static void Write(TextWriter writer, string level, string? message, LogMetaData metaData)
    {
        // A tenant code t1 yields a line like '<time> WARN [t1] text'; with no code the bracket
        // part is left out entirely.
        string tenant = metaData.TenantCode == null ? string.Empty : $" [{metaData.TenantCode}]";
        writer.WriteLine($"{DateTime.UtcNow:O} {level}{tenant} {message}");
    }
}
