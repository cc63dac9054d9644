/*
 * Starts the built assembly under mono-service in a fresh temporary directory and waits for its
 * start-up log lines. It then pauses the service with SIGUSR1 and checks that a pipe request is
 * still answered and written to the hosts file. Finally it resumes the service with SIGUSR2 and
 * stops it with SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FenleLio.Connector.SSO.Plugin.Tests
{
    // Runs the built program as the README starts it: under mono-service, in a working directory of its own.
    public class ServiceStartTests
    {
        private static string WaitForLog(string directory, string text)
        {
            // On Unix the Windows-style path is not rooted, so Path.Combine keeps it, backslashes
            // included, as one directory name under the service's working directory.
            string logDirectory = Path.Combine(directory, @"C:\ProgramData\FenleLio.Connector.SSO");
            // Polls up to 100 times, 100 ms apart, about ten seconds in all, reading every daily
            // log file and returning their joined text once it contains the line.
            for (int i = 0; i < 100; i++)
            {
                string log = Directory.Exists(logDirectory)
                    ? string.Concat(Directory.GetFiles(logDirectory, "Plugin-*.log").Select(File.ReadAllText))
                    : string.Empty;
                if (log.Contains(text)) return log;
                Thread.Sleep(100);
            }

            throw new TimeoutException("The log never said: " + text);
        }

        private static void Signal(string signal, int pid) =>
            Process.Start("kill", $"-{signal} {pid}").WaitForExit();

        [Fact]
        public void The_service_starts_logs_pause_and_continue_and_serves_while_paused()
        {
            string directory = Path.Combine(Path.GetTempPath(), "sso-service-" + Guid.NewGuid());
            string hostsPath = Path.Combine(directory, "drivers", "etc", "hosts");
            Directory.CreateDirectory(Path.GetDirectoryName(hostsPath));
            File.WriteAllLines(hostsPath, new[] { "127.0.0.1\tlocalhost" });
            // CodeBase, not Location: xunit runs a shadow copy of the assembly.
            string exe = new Uri(typeof(Worker).Assembly.CodeBase).LocalPath;

            // --no-daemon keeps mono-service in the foreground, so the started process stays the
            // service and can be signalled by its id; the lock file lands in the test directory.
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock " + exe)
                { WorkingDirectory = directory, UseShellExecute = false });
            try
            {
                string log = WaitForLog(directory, "Starting to listen for client connections.");
                Assert.Contains("Worker service initialized.", log);
                Assert.Contains("Service starting.", log);

                // mono-service listens for signals only once OnStart has returned.
                Thread.Sleep(1000);
                Signal("USR1", service.Id);
                WaitForLog(directory, "Service paused.");
                Assert.Equal("True", PipeRoundTripTests.Send("10.0.0.5\tsso.example.com\n"));
                Assert.Contains("10.0.0.5\tsso.example.com", File.ReadAllLines(hostsPath));
                Signal("USR2", service.Id);
                WaitForLog(directory, "Service resumed.");

                Signal("TERM", service.Id);
                Assert.True(service.WaitForExit(10000));
            }
            finally
            {
                // Kills the service if a failed check left it running.
                if (!service.HasExited) service.Kill();
            }
        }
    }
}
