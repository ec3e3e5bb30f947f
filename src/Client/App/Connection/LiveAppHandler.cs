using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Timer = System.Threading.Timer;

namespace Shared.Client.App.Connection {
	public class LiveAppHandler {
		private readonly List<EmpowerLiveApp> _connections;
		private readonly object _lock;
		private EmpowerLiveAppFactory _empowerLiveAppFactory;
		private bool _disposing;
		private bool _quitOnConnectionLost;
		private Action _requestShutdown;
		private bool _allowMultipleConnections;
		private Timer _delayTimer;

		public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown, bool allowMultipleConnections = false) {
			_empowerLiveAppFactory = empowerLiveAppFactory;
			_quitOnConnectionLost = quitOnConnectionLost;
			_requestShutdown = requestShutdown;
			_allowMultipleConnections = allowMultipleConnections;
			_connections = new List<EmpowerLiveApp>();
			_lock = new object();
		}

		/// <summary>
		/// Once disposing is set, disconnect handling no longer removes or disposes connections and
		/// no longer schedules a shutdown; a shutdown already scheduled is called off.
		/// </summary>
		public void Dispose(bool killConnections) {
			_disposing = true;
			lock (_lock) {
				_delayTimer?.Dispose();
				_delayTimer = null;
			}
			if (killConnections) {
				KillConnections();
			}
		}

		private void KillConnections() {
			lock (_lock) {
				foreach (var connection in _connections) {
					connection.Dispose();
				}
				_connections.Clear();
			}
		}

		public IDisposable CreateLiveApp(ITextMessageCommunication communication) {
			lock (_lock) {
				// Unless multiple connections are allowed, a second UI is turned away with null
				// while one is active.
				if (!_allowMultipleConnections && _connections.Count > 0) {
					Log.Warn("Rejected incoming UI connection because a UI connection is already active.");
					return null;
				}
				// A new connection cancels any pending delayed shutdown.
				_delayTimer?.Dispose();
				_delayTimer = null;
			}
			// Creation and start happen outside the lock.
			var liveApp = _empowerLiveAppFactory.Create(communication);
			StartLiveAppConnection(liveApp);
			return liveApp;
		}

		private void StartLiveAppConnection(EmpowerLiveApp liveApp) {
			lock (_lock)
			{
				_connections.Add(liveApp);
			}

			StartConnectionWorker(liveApp);
			
			Log.Info("UI has connected to service.");
		}

		private void StartConnectionWorker(EmpowerLiveApp liveApp) {
			// No fire-and-forget task is needed here anymore: with StreamJsonRpc,
			// StartListening() is non-blocking, and a JsonRpc.Disconnected event fires
			// when the stream ends or any message handler throws. If the last connection ends,
			// we take DelayedShutdown, shutting down the service after 10 seconds.
			// The handler is attached before Start, so a disconnect raised at once is seen too.
			liveApp.OnDisconnect += () => {
				Log.Info("UI connection has disconnected.");
				TearDownLiveApp(liveApp);
			};
			liveApp.Start();
		}

		/// <summary>
		/// Remove reports whether this handler still owned the connection; if not, nothing more is
		/// done, so a connection is never disposed twice.
		/// </summary>
		private void TearDownLiveApp(EmpowerLiveApp liveApp) {
			var removed = false;
			if (!_disposing) {
				lock (_lock) {
					removed = _connections.Remove(liveApp);
				}
			}
			if (!_disposing) {
				if (!removed) {
					return;
				}
				if (_quitOnConnectionLost) {
					lock (_lock) {
						// The shutdown timer is scheduled only when the last connection is gone
						// and the handler was built to quit on connection loss.
						if (_connections.Count == 0) {
							DelayedShutdown();
						}
					}
				}
			}
			if (!_disposing) {
				liveApp.Dispose();
			}
		}

		/// <summary>
		/// Pings only the first connection; with none, it returns false right away.
		/// </summary>
		public Task<bool> PingAsync(int timeoutMilliseconds) {
			var connection = FetchConnection();
			if (connection != null)
				return connection.PingAsync(timeoutMilliseconds);
			Log.Debug("Ping requested but no UI connection is available.");
			return Task.FromResult(false);
		}

		private void DelayedShutdown() {
			// 10 * 1000 ms gives the 10 seconds stated in the log message.
			const int delay = 10 * 1000;
			Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");
			lock (_lock) {
				_delayTimer = new Timer(_ => {
					Log.Info("Shutting down the service because the UI connection is lost.");
					_requestShutdown();
				}, null, delay, System.Threading.Timeout.Infinite);
			}
		}

		private EmpowerLiveApp FetchConnection() {
			lock (_lock) {
				return _connections.FirstOrDefault();
			}
		}
	}
}
