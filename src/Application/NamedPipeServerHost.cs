/*
 * Listens on a named pipe and hands each connected client, one at a time, to a
 * PipeRequestProcessor. RunAsync loops through a fixed sequence: it creates a single-instance
 * server stream secured by the ACL from CreatePipeSecurity, waits for a client, logs its identity,
 * and awaits HandleConnectionAsync before creating the next instance. Stream creation failures are
 * retried with doubling delays. The exception is rethrown if IsFatalPipeError matches or ten
 * attempts in a row fail. Each connection runs under a token linked to the caller's token and a
 * fixed time limit.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace FenleLio.Connector.SSO.Plugin.Application
{
	internal class NamedPipeServerHost
	{
		public const string PipeName = "FenleLio.Connector.SSO.Plugin";

		private readonly PipeRequestProcessor _processor;

		/// <summary>
		/// Starting delay between creation retries. It doubles after each failure up to
		/// RetryDelayMax and returns to this value after any successful creation.
		/// </summary>
		private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

		private static readonly TimeSpan RetryDelayMax = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Time limit for one connection's processing. It is counted from the start of
		/// HandleConnectionAsync and is not reset by activity.
		/// </summary>
		private static readonly TimeSpan ClientIdleTimeout = TimeSpan.FromSeconds(15);

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public NamedPipeServerHost(PipeRequestProcessor processor)
		{
			if (processor == null) throw new ArgumentNullException("processor");
			_processor = processor;
		}

		public async Task RunAsync(CancellationToken cancellationToken)
		{
			_logger.Info("Starting to listen for client connections.");
			PipeSecurity pipeSecurity = CreatePipeSecurity();
			int retryCount = 0;
			TimeSpan retryDelay = RetryDelay;
			try
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					NamedPipeServerStream server;
					try
					{
						server = CreateServerStream(pipeSecurity);
						// A successful creation ends the failure streak, so the ten-attempt limit
						// counts only consecutive failures.
						retryCount = 0;
						retryDelay = RetryDelay;
					}
					catch (Exception exception)
					{
						retryCount++;
						if (IsFatalPipeError(exception))
						{
							_logger.Error(exception, "Non-recoverable error creating pipe server instance.");
							// ExceptionDispatchInfo keeps the original stack trace, and the
							// exception leaves RunAsync after the finally block logs.
							ExceptionDispatchInfo.Capture(exception).Throw();
						}

						if (retryCount >= 10)
						{
							_logger.Error(exception,
								string.Format("Unexpected error in pipe listener loop (consecutive failures: {0})", retryCount));
							ExceptionDispatchInfo.Capture(exception).Throw();
						}

						_logger.Error(exception,
							$"Error accepting client connection (attempt {retryCount}/10), retrying in {retryDelay.TotalSeconds:F0} seconds, ");
						try
						{
							await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
						}
						catch (OperationCanceledException)
						{
							break;
						}

						// For example, consecutive failures wait 1, 2, 4, 8 and 16 seconds, then
						// 30 seconds for each of the sixth to ninth. The tenth rethrows without
						// waiting.
						retryDelay = TimeSpan.FromMilliseconds(Math.Min(retryDelay.TotalMilliseconds * 2.0,
							RetryDelayMax.TotalMilliseconds));
						continue;
					}

					try
					{
						await server.WaitForConnectionAsync(cancellationToken)
							.ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (OperationCanceledException)
					{
						// This instance never reached a client, so it is disposed here. Once
						// connected, disposal belongs to HandleConnectionAsync.
						server.Dispose();
						break;
					}
					catch (Exception waitException)
					{
						_logger.Error(waitException, "Error while waiting for client connection.");
						server.Dispose();
						continue;
					}

					string userName = "unknown";
					try
					{
						userName = server.GetImpersonationUserName();
					}
					catch (Exception)
					{
						_logger.Warn("Unable to obtain identity of remote client");
					}

					_logger.Info("Client connected: " + userName);
					// This is awaited inline. With one allowed instance, no other client can
					// connect until it returns and the loop creates a new stream.
					await HandleConnectionAsync(server, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			finally
			{
				_logger.Info("Server host stopped listening.");
			}
		}

		/// <summary>
		/// Takes ownership of the stream through the using block. A timeout or any other error is
		/// logged and swallowed, so the loop continues. A cancellation from the caller's token
		/// matches neither filter and propagates out of RunAsync.
		/// </summary>
		private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
		{
			using (CancellationTokenSource idleTimeoutCts = new CancellationTokenSource(ClientIdleTimeout))
			using (CancellationTokenSource linkedCts =
				CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, idleTimeoutCts.Token))
			using (server)
			{
				try
				{
					await _processor.ProcessAsync(server, linkedCts.Token)
						.ConfigureAwait(continueOnCapturedContext: false);
					// On Windows, this blocks until the client has read the written data, before
					// the using block disposes the stream.
					if (server.IsConnected && Environment.OSVersion.Platform == PlatformID.Win32NT)
					{
						server.WaitForPipeDrain();
					}
				}
				catch (OperationCanceledException ex) when (idleTimeoutCts.IsCancellationRequested)
				{
					_logger.Error(ex,
						string.Format("Server host connection timed out after {0} seconds of worker idle time",
							ClientIdleTimeout.TotalSeconds));
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					_logger.Error(ex, "Error while handling client connection.");
				}
			}
		}

		/// <summary>
		/// Decides whether a creation failure stops the listener instead of being retried. It
		/// matches the listed HResult values, the listed Win32 native codes, or an IOException
		/// whose message contains the EOF text. Otherwise it recurses into InnerException, and a
		/// null exception ends the recursion with false.
		/// </summary>
		private static bool IsFatalPipeError(Exception exception)
		{
			if (exception == null)
				return false;

			//https://learn.microsoft.com/en-us/windows/win32/ipc/interprocess-communications
			//https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-
			switch (exception.HResult)
			{
				case -2147024665:
				case -2147024891:
					return true;
			}

			if (exception is Win32Exception win32Exception)
			{
				if (win32Exception.NativeErrorCode is 231)
				{
					return true;
				}

				if (win32Exception.NativeErrorCode is 5)
					return true;
			}

			return (exception is IOException && !string.IsNullOrEmpty(exception.Message) &&
					exception.Message.IndexOf("Received an unexpected EOF", StringComparison.OrdinalIgnoreCase) >= 0) ||
					IsFatalPipeError(exception.InnerException);
		}

		private static NamedPipeServerStream CreateServerStream(PipeSecurity pipeSecurity)
		{
			// One instance, byte mode, asynchronous write-through I/O and 4096-byte buffers. The
			// ACL is applied only on Windows; null is passed elsewhere.
			return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
				PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 4096, //in buffer size
				4096, //out buffer size
				Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);
		}

		/// <summary>
		/// Grants full control to LocalSystem and Administrators. Authenticated users get only
		/// data, attribute, permission-read and synchronize rights. Network and anonymous
		/// identities get explicit deny rules.
		/// </summary>
		private static PipeSecurity CreatePipeSecurity()
		{
			PipeSecurity pipeSecurity = new PipeSecurity();
			SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
			sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
			pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
			sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
			pipeSecurity.AddAccessRule(new PipeAccessRule(sid,
				PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
				PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes |
				PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions |
				PipeAccessRights.Synchronize, AccessControlType.Allow));
			pipeSecurity.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl,
				AccessControlType.Deny));
			pipeSecurity.AddAccessRule(new PipeAccessRule(
				new SecurityIdentifier(WellKnownSidType.AnonymousSid, null), PipeAccessRights.FullControl,
				AccessControlType.Deny));
			return pipeSecurity;
		}
	}
}
