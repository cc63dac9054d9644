/*
 * Windows service that sets up logging, a HostsFileManager and a named pipe host in its
 * constructor, then runs the pipe host until its token is cancelled. The same HostsFileManager is
 * shared with the PipeRequestProcessor that the host uses. OnStop and OnShutdown call
 * UpdateMapping, then cancel the shared token source so the awaited run ends. Pause and continue
 * only log.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using NLog;
using FenleLio.Connector.SSO.Plugin.Application;
using FenleLio.Connector.SSO.Plugin.Logging;

namespace FenleLio.Connector.SSO.Plugin
{
    public class Worker : ServiceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly NamedPipeServerHost _host;
        private readonly HostsFileManager _hostsManager;
        /// <summary>
        /// This is null when the assembly has no version, and the concatenation in OnStart then
        /// logs it as empty.
        /// </summary>
        private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        private System.ComponentModel.IContainer components;

        public Worker()
        {
            // Logging is configured first so the Info call below and all later log calls reach the
            // file target.
            LoggerConfig.Configure();
            Logger.Info("Worker service initialized. Version 1.1.2");
            InitializeComponent();
            _cancellationTokenSource = new CancellationTokenSource();
            _hostsManager = new HostsFileManager();
            _host = new NamedPipeServerHost(new PipeRequestProcessor(_hostsManager));
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "FenleLio.Connector.SSO";
            CanStop = true;
            CanPauseAndContinue = true;
            AutoLog = true;
            CanHandlePowerEvent = false;
            CanHandleSessionChangeEvent = false;
            CanShutdown = true;
        }

        /// <summary>
        /// The await hands control back to the service controller while the host keeps running, and
        /// exceptions from the run are caught and logged here.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            Logger.Info("Service starting. Version " + Version + ".");
            try
            {
                await _host.RunAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Service stopping due to cancellation request.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while running the service.");
            }
        }

        protected override void OnStop()
        {
            Logger.Info("Service stopping...");
            // This runs before cancellation, so the pipe host may still be using the same manager.
            _hostsManager.UpdateMapping(string.Empty, string.Empty, removePrevious: true);
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            base.OnStop();
        }

        protected override void OnShutdown()
        {
            Logger.Info("Windows is shutting down. Stopping service...");
            _hostsManager.UpdateMapping(string.Empty, string.Empty, removePrevious: true);
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            base.OnShutdown();
        }

        protected override void OnPause()
        {
            Logger.Info("Service paused.");
            base.OnPause();
        }

        protected override void OnContinue()
        {
            Logger.Info("Service resumed.");
            base.OnContinue();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
