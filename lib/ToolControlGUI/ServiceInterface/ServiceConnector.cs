using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ToolControlSystem.Interfaces;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Builds the channels to the service. The service URL is a bare host name or address. Over
    /// TCP (the default) the device channel is net.tcp://host:port/DeviceService and the file
    /// channel net.tcp://host:streamingPort/FileStreamService, both without message security
    /// (the site's own network). Over HTTPS both go through the service port with TLS:
    /// https://host:port/DeviceService (duplex over WebSockets) and
    /// https://host:port/FileStreamService (streamed).
    /// </summary>
    public static class ServiceConnector
    {
        /// <summary>The service's port when none is configured.</summary>
        public const int DefaultServicePort = 59008;

        public const string DeviceServicePath = "DeviceService";
        public const string FileStreamServicePath = "FileStreamService";

        /// <summary>Largest message of the device channel (a batch of tools or event logs).</summary>
        private const int MAX_MESSAGE_BYTES = 64 * 1024 * 1024;

        private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan SendTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan StreamTimeout = TimeSpan.FromMinutes(30);

        //---------------------------------------------------------------------------------------------
        /// <summary>The device channel's factory, whose channels call back into <paramref name="callback"/>.</summary>
        public static DuplexChannelFactory<IDeviceService> MakeDeviceChannelFactory(string serviceUrl, int servicePort, bool useHttps,
                                                                                   IDeviceServiceCallback callback)
        {
            var factory = new DuplexChannelFactory<IDeviceService>(new InstanceContext(callback), MakeDeviceBinding(useHttps),
                                                                   MakeAddress(serviceUrl, servicePort, useHttps, DeviceServicePath));
            return factory;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The file channel's factory: the streaming port over TCP, the service port over HTTPS.</summary>
        public static ChannelFactory<IFileStreamService> MakeStreamChannelFactory(string serviceUrl, int streamingPort, int servicePort, bool useHttps)
        {
            int port = useHttps ? servicePort : streamingPort;
            return new ChannelFactory<IFileStreamService>(MakeStreamBinding(useHttps),
                                                          MakeAddress(serviceUrl, port, useHttps, FileStreamServicePath));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A channel of the file service (see <see cref="MakeStreamChannelFactory"/>).</summary>
        public static IFileStreamService MakeStreamProxyConnection(string serviceUrl, int streamingPort, int servicePort, bool useHttps)
        {
            return MakeStreamChannelFactory(serviceUrl, streamingPort, servicePort, useHttps).CreateChannel();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The address of one of the service's endpoints.</summary>
        public static EndpointAddress MakeAddress(string serviceUrl, int port, bool useHttps, string path)
        {
            if (string.IsNullOrWhiteSpace(serviceUrl))
            {
                throw new ArgumentException("No service URL", nameof(serviceUrl));
            }
            if (port < 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), port, "Not a port number");
            }
            var builder = new UriBuilder(useHttps ? Uri.UriSchemeHttps : Uri.UriSchemeNetTcp, serviceUrl.Trim(), port, path);
            return new EndpointAddress(builder.Uri);
        }

        //---------------------------------------------------------------------------------------------
        private static Binding MakeDeviceBinding(bool useHttps)
        {
            if (useHttps)
            {
                var https = new NetHttpsBinding(BasicHttpsSecurityMode.Transport)
                {
                    MaxReceivedMessageSize = MAX_MESSAGE_BYTES,
                    OpenTimeout = OpenTimeout,
                    SendTimeout = SendTimeout,
                    ReceiveTimeout = TimeSpan.MaxValue
                };
                https.WebSocketSettings.TransportUsage = System.ServiceModel.Channels.WebSocketTransportUsage.Always;
                https.ReaderQuotas.MaxArrayLength = MAX_MESSAGE_BYTES;
                https.ReaderQuotas.MaxStringContentLength = MAX_MESSAGE_BYTES;
                https.ReaderQuotas.MaxBytesPerRead = MAX_MESSAGE_BYTES;
                return https;
            }
            var tcp = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = MAX_MESSAGE_BYTES,
                MaxBufferSize = MAX_MESSAGE_BYTES,
                OpenTimeout = OpenTimeout,
                SendTimeout = SendTimeout,
                ReceiveTimeout = TimeSpan.MaxValue
            };
            tcp.ReaderQuotas.MaxArrayLength = MAX_MESSAGE_BYTES;
            tcp.ReaderQuotas.MaxStringContentLength = MAX_MESSAGE_BYTES;
            tcp.ReaderQuotas.MaxBytesPerRead = MAX_MESSAGE_BYTES;
            return WithoutTransactionFlow(tcp);
        }

        //---------------------------------------------------------------------------------------------
        private static Binding MakeStreamBinding(bool useHttps)
        {
            if (useHttps)
            {
                return new BasicHttpsBinding(BasicHttpsSecurityMode.Transport)
                {
                    TransferMode = TransferMode.Streamed,
                    MaxReceivedMessageSize = long.MaxValue,
                    OpenTimeout = OpenTimeout,
                    SendTimeout = StreamTimeout,
                    ReceiveTimeout = StreamTimeout
                };
            }
            return WithoutTransactionFlow(new NetTcpBinding(SecurityMode.None)
            {
                TransferMode = TransferMode.Streamed,
                MaxReceivedMessageSize = long.MaxValue,
                OpenTimeout = OpenTimeout,
                SendTimeout = StreamTimeout,
                ReceiveTimeout = StreamTimeout
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The TCP binding without its transaction-flow element: the device flows no transactions to
        /// the service, and under Mono the element opens a transaction scope on the thread that
        /// opens the channel, which the device's database connections on that thread would join.
        /// </summary>
        public static Binding WithoutTransactionFlow(NetTcpBinding binding)
        {
            var custom = new CustomBinding(binding);
            custom.Elements.Remove(custom.Elements.Find<TransactionFlowBindingElement>());
            return custom;
        }
    }
}
