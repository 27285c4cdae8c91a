// Stand-in for D3S.Configuration (the maker's shared application settings and logging set-up), which no registry here serves.
using Serilog;
using System.IO;

namespace D3S.Configuration
{
    public static class AppConfiguration
    {
        public static string AppName { get; set; }
        public static string Version { get; set; }
        public static string Company { get; set; }
        public static string Country { get; set; }
        public static string LogDir { get; set; }
        public static string EnvironmentName { get; set; }

        public static void Init()
        {
            LogDir ??= Path.Combine(Path.GetTempPath(), AppName ?? "app", "logs");
        }

        /// <summary>
        /// Logs through Serilog into a daily file in LogDir.
        /// </summary>
        public static void InitLogging()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.WithProperty("Version", Version)
                .Enrich.WithProperty("Environment", EnvironmentName)
                .WriteTo.File(Path.Combine(LogDir, $"{AppName}-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
    }
}
