/*
 * Writes lines prefixed with the local time to the millisecond: Log and LogWarning go to standard
 * output, and LogError goes to standard error.
 */
namespace Util
{
    public static class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        public static void LogWarning(string message)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] WARNING: {message}");
        }

        public static void LogError(string message)
        {
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] ERROR: {message}");
        }
    }
}
