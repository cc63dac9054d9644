/*
 * Checks that after LoggerConfig.Configure, a class logger's message reaches that day's Plugin log
 * file.
 */
using System;
using System.IO;
using FenleLio.Connector.SSO.Plugin.Logging;
using NLog;
using Xunit;

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    public class LoggerConfigTests
    {
        [Fact]
        public void A_class_logger_writes_to_the_daily_log_file()
        {
            LoggerConfig.Configure();
            // The GUID keeps entries from earlier runs in the same daily file from matching.
            string message = "log check " + Guid.NewGuid();

            LogManager.GetCurrentClassLogger().Info(message);
            // Flushed so the entry is in the file before it is read.
            LogManager.Flush();

            string logFile = Path.Combine(@"C:\ProgramData\FenleLio.Connector.SSO", $"Plugin-{DateTime.Now:yyyyMMdd}.log");
            Assert.Contains(message, File.ReadAllText(logFile));
        }
    }
}
