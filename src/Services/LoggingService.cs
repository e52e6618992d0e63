/*
 * Prefixes each message with its level and local time, as in "[WARN] 14:05:09 text", and writes it
 * with Debug.WriteLine, whose calls are left out of builds without DEBUG. Errors add only the
 * exception's message, not its stack trace.
 */
namespace NortaVan.Services
{
    // سجل التطبيق: يكتب إلى مخرجات التصحيح
    public static class LoggingService
    {
        public static void LogInfo(string message) => Write("INFO", message);

        public static void LogWarning(string message) => Write("WARN", message);

        public static void LogError(string message, Exception? exception) =>
            Write("ERROR", exception is null ? message : $"{message}: {exception.Message}");

        private static void Write(string level, string message) =>
            System.Diagnostics.Debug.WriteLine($"[{level}] {DateTime.Now:HH:mm:ss} {message}");
    }
}
