using System;
using System.IO;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Client end of the VPN driver protocol: requests go out through VpnRpc, and the driver's
    /// notifications come back through VpnDriverRpcService as these events. An error answer of the
    /// driver is thrown as RpcException, a lost link as IOException.
    /// </summary>
    public class VpnDriverCommunication
    {
        /// <summary>
        /// The driver protocol version this client speaks; the driver answers "version" with its own.
        /// </summary>
        public const int ApiVersion = 1;

        private readonly ITextCommunicationFactory _communicationFactory;
        private readonly VpnRpc _rpc;

        public event ErrorDelegate OnError;
        public event Action<VpnDriverCommunicationStatus> OnStatusChanged;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event Action<bool> OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        public VpnDriverCommunication(ITextCommunicationFactory communicationFactory)
        {
            _communicationFactory = communicationFactory;
            _rpc = new VpnRpc(new VpnDriverRpcService(this), communicationFactory);
            _rpc.OnDisconnected += () => OnStatusChanged?.Invoke(VpnDriverCommunicationStatus.Disconnected);
        }

        /// <summary>
        /// Opens the link and checks the driver's protocol version; a driver of another version is
        /// closed again and ApiVersionIncompatibleException thrown.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            var version = Call(() => _rpc.Request<int>("version", null));
            if (version != ApiVersion)
            {
                _rpc.Close();
                throw new ApiVersionIncompatibleException($"VPN driver speaks version {version}, the client {ApiVersion}.", null);
            }

            OnStatusChanged?.Invoke(VpnDriverCommunicationStatus.Connected);
        }

        public void Close()
        {
            _rpc.Close();
        }

        public void Deploy(SiteConfig siteConfig)
        {
            Call(() => _rpc.Request("deploy", siteConfig, null));
        }

        public void UnDeploy()
        {
            Call(() => _rpc.Request("undeploy", null, null));
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Call(() => _rpc.Request("disconnect", disconnectedGateway, null));
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _rpc.Notification("setLogLevel", new LogLevelContract { Level = logLevel.ToString() });
        }

        public void LogExtraInfo()
        {
            _rpc.Notification("logExtraInfo", null);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            _rpc.Notification("sendTo", contract);
        }

        internal void RaiseSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        internal void RaiseSendToMessageReceived(string siteId, object message) => OnSendToMessageReceived?.Invoke(siteId, message);

        internal void RaiseSendToErrorReceived(string siteId) => OnSendToErrorReceived?.Invoke(siteId);

        internal void RaisePauseOrResume(bool pause) => OnPauseOrResumeReceived?.Invoke(pause);

        internal void RaiseNetworkIdleStatus(uint secondsIdle) => OnNetworkIdleStatusReceived?.Invoke(secondsIdle);

        internal void RaiseError(VpnErrorCode code, string message) => OnError?.Invoke(code, message);

        private static void Call(Action call)
        {
            Call(() =>
            {
                call();
                return 0;
            });
        }

        /// <summary>
        /// VpnRpc hands the remote outcome over wrapped in an AggregateException: an error answer
        /// becomes RpcException, a lost link IOException; a timeout stays OperationCanceledException.
        /// </summary>
        private static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (AggregateException e) when (e.InnerException is RemoteInvocationException rie)
            {
                throw new RpcException(new RpcError(rie.ErrorCode, rie.Message, rie.ErrorData), rie);
            }
            catch (AggregateException e) when (e.InnerException is ConnectionLostException or ObjectDisposedException)
            {
                throw new IOException(e.InnerException.Message, e.InnerException);
            }
            catch (AggregateException e) when (e.InnerException is OperationCanceledException oce)
            {
                throw oce;
            }
        }
    }
}
