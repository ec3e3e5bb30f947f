/*
 * Starts the server end, then runs an accept loop in the background until the stop token is
 * cancelled or the server end is stopped. Each accepted channel becomes a connection handle, kept
 * in a list so that Dispose can close every one of them. The accept loop and Dispose share that
 * list, so both lock on it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service {
	/// <summary>
	/// Accepts the configurator connections of the headless service and hands each one to the
	/// connection factory.
	/// </summary>
	public class ServiceListener : IDisposable {
		private readonly IServiceServerCommunicationFactory _communicationServerFactory;
		private readonly HeadlessConnectionFactory _connectionFactory;
		private readonly string _workingDirectory;
		private readonly CancellationTokenSource _stop = new();
		/// <summary>
		/// One entry is added for each accepted connection, and entries are dropped only by
		/// Dispose.
		/// </summary>
		private readonly List<IDisposable> _connections = new();

		public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, HeadlessConnectionFactory connectionFactory, string workingDirectory = null) {
			_communicationServerFactory = communicationServerFactory;
			_connectionFactory = connectionFactory;
			_workingDirectory = workingDirectory;
		}

		public void Start() {
			_communicationServerFactory.Start();
			Log.Info($"Listening for configurator connections (working directory '{_workingDirectory ?? Environment.CurrentDirectory}').");
			// The loop is not awaited, so an accept failure never reaches the caller of Start;
			// failures are handled inside the loop.
			_ = AcceptAsync(_stop.Token);
		}

		private async Task AcceptAsync(CancellationToken token) {
			while (!token.IsCancellationRequested) {
				try {
					var communication = await _communicationServerFactory.AcceptAsync(token).ConfigureAwait(false);
					lock (_connections) {
						_connections.Add(_connectionFactory.CreateConnection(communication));
					}
				} catch (Exception e) when (token.IsCancellationRequested || e is ObjectDisposedException) {
					return;
				} catch (Exception e) {
					// Any other failure is logged, and the loop goes on to accept the next
					// connection.
					Log.Warn($"Accepting a configurator connection failed: {e.Message}");
				}
			}
		}

		/// <summary>
		/// Stops accepting and closes the configurator connections.
		/// </summary>
		public void Dispose() {
			// Cancelling before Stop makes the loop treat the exception that Stop causes in the
			// pending accept as shutdown.
			_stop.Cancel();
			_communicationServerFactory.Stop();
			lock (_connections) {
				_connections.ForEach(connection => connection.Dispose());
				_connections.Clear();
			}
		}
	}
}
