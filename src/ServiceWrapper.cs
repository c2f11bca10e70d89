using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the WCF channel to the application server: address is the server's address
    /// (host:port) and serviceName the service's name on it. NetTcpBinding carries the session that
    /// the contract requires, and the channel is an IClientChannel.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string address, string serviceName)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + address + "/" + serviceName));
            Channel = factory.CreateChannel();
        }
    }
}
