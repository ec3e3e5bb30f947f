using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator;

namespace Shared.Service.Headless {
	/// <summary>
	/// Builds the handler of one configurator connection: commands go to the parser, state comes
	/// from the service UI handler.
	/// </summary>
	public class HeadlessConnectionFactory {
		private readonly ConfigureParser _configureParser;
		private readonly ServiceUiHandler _serviceUiHandler;

		public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) {
			_configureParser = configureParser;
			_serviceUiHandler = serviceUiHandler;
		}

		/// <summary>
		/// Serves the connection until it closes or the returned handle is disposed.
		/// </summary>
		public IDisposable CreateConnection(ITextMessageCommunication communication) {
			var connection = new HeadlessConnection(communication, _configureParser, _serviceUiHandler);
			_ = connection.RunAsync();
			return connection;
		}

		/// <summary>
		/// One configurator connection: each line is a command answered with one line ("status"
		/// answers the connection status); the service's reports are sent as they come.
		/// </summary>
		private sealed class HeadlessConnection : IDisposable {
			private readonly ITextMessageCommunication _communication;
			private readonly ConfigureParser _configureParser;
			private readonly ServiceUiHandler _serviceUiHandler;

			public HeadlessConnection(ITextMessageCommunication communication, ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) {
				_communication = communication;
				_configureParser = configureParser;
				_serviceUiHandler = serviceUiHandler;
			}

			public async Task RunAsync() {
				_serviceUiHandler.OnReport += Send;
				try {
					string line;
					while ((line = await _communication.ReceiveAsync().ConfigureAwait(false)) != null) {
						var answer = line.Trim() == "status" ? _serviceUiHandler.Status : _configureParser.Execute(line);
						await _communication.SendAsync(answer).ConfigureAwait(false);
						if (answer == ConfigureParser.Ok) {
							_serviceUiHandler.ApplyConfiguration();
						}
					}
				} catch (Exception e) {
					Log.Debug($"Configurator connection ended: {e.Message}");
				} finally {
					Dispose();
				}
			}

			private void Send(string line) {
				_ = _communication.SendAsync(line).ContinueWith(t => Log.Debug($"Report not sent: {t.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
			}

			public void Dispose() {
				_serviceUiHandler.OnReport -= Send;
				_communication.Dispose();
			}
		}
	}
}
