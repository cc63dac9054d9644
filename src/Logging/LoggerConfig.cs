/*
 * Sends all NLog output to one file per day under a fixed ProgramData folder, replacing any
 * logging configuration already in place.
 */
using System.IO;
using NLog.Config;
using NLog.Targets;

namespace FenleLio.Connector.SSO.Plugin.Logging
{
    abstract class LoggerConfig
    {
        public static void Configure()
        {
            var logDirectory = @"C:\ProgramData\FenleLio.Connector.SSO";

            var fileTarget = new FileTarget("logfile")
            {
                FileName = Path.Combine(logDirectory, "Plugin-${date:format=yyyyMMdd}.log"),
                Layout = "${longdate} | ${level:uppercase=true} | ${callsite} | ${message} | ${exception:format=tostring}"
            };

            var config = new LoggingConfiguration();
            config.AddTarget(fileTarget);
            // The "*" pattern matches every logger name at every level, so all classes write to
            // this one file.
            config.AddRuleForAllLevels(fileTarget, "*");
            NLog.LogManager.Configuration = config;
        }
    }
}
