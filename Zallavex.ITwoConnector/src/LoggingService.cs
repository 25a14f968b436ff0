/*
 * Holds one process-wide Serilog logger that writes to the console and, when the log folder can be
 * created, to rolling files in the user's local application data. Initialize must run before Log
 * or LogError, because both use the logger field directly. CloseAndFlush ends the logger, and
 * Initialize has to run again before logging resumes.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;

namespace Zallavex.ITwoConnector
{
    public static class LoggingService
    {
        /// <summary>
        /// Resolves to LocalApplicationData\Zallavex\ITwoConnector; the dashboard's View Logs
        /// button opens this same folder.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
            "Zallavex", "ITwoConnector");
            
        private static Logger logger;

        public static void Initialize()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // Serilog inserts the date into connector-.log. Files roll daily or when one
                // reaches 5,000,000 bytes, and only the newest 30 are kept. The file template
                // leaves out the level that the console shows.
                logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.File(
                        path: Path.Combine(LogDirectory, "connector-.log"),
                        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] {Message:lj}{NewLine}{Exception}",
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 30,
                        fileSizeLimitBytes: 5000000)
                    .CreateLogger();

                logger.Information("Logging initialized successfully");
            }
            catch (Exception ex)
            {
                // Fallback to console-only logging if file logging fails
                logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
                
                // Any failure above, such as a folder that cannot be created, switches to
                // console-only logging and records the cause there.
                logger.Error(ex, "Failed to initialize file logging, using console only");
            }
        }

        public static void Log(string message)
        {
            logger.Information(message);
        }

        public static void LogError(string message, Exception ex)
        {
            logger.Error(ex, message);
        }

        public static string GetLogDirectory()
        {
            return LogDirectory;
        }

        /// <summary>
        /// Disposing flushes pending writes. Setting the field to null makes repeat calls do
        /// nothing, and Log and LogError then need Initialize again.
        /// </summary>
        public static void CloseAndFlush()
        {
            if (logger != null)
            {
                logger.Dispose();
                logger = null;
            }
        }
    }
}
