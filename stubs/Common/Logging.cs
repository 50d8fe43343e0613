// Stand-in for the logging part of the maker's unpublished TELTATRO.Common package.

namespace TELTATRO.Common.Logging
{
    public class LogMetaData
    {
        public static LogMetaData None { get; } = new();

        public string? TenantCode { get; init; }

        public static LogMetaData Create(string tenantCode) => new() { TenantCode = tenantCode };
    }

    public static class LogEntryTypes
    {
        public record TraceEventLog(string? Message, LogMetaData MetaData);
    }

    public interface IEventLogger
    {
        void AddToSystemLog(string message, LogMetaData metaData);
        void AddToErrorLog(Exception exception, LogMetaData metaData);
        void AddToErrorLog(Exception exception, string message, LogMetaData metaData);
    }

    public interface IErrorLogger : IEventLogger
    {
        void AddToSystemLog(string message);
        void AddToSystemLog(LogEntryTypes.TraceEventLog entry);
        void AddWarningToErrorLog(string message);
        void AddWarningToErrorLog(string message, LogMetaData metaData);
        void AddToErrorLog(Exception exception);
        void AddToErrorLog(Exception exception, string message);
    }
}
