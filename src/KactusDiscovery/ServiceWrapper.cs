namespace KactusDiscovery
{
    using System;
    using System.ServiceModel;
    using System.Xml;

    /// <summary>
    /// Builds the net.tcp channel to the application server at net.tcp://{host}:{port}/KNmPadiaWCF,
    /// with no security and message limits raised above the 64 KB default, so large replies can be read.
    /// </summary>
    public class ServiceWrapper<T>
    {
        // Fields
        private readonly T channel;

        // Methods
        public ServiceWrapper(string host, string port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            EndpointAddress address = new EndpointAddress("net.tcp://" + host + ":" + port + "/KNmPadiaWCF");
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, address);
            this.channel = factory.CreateChannel();
        }

        public T Channel
        {
            get
            {
                return this.channel;
            }
        }
    }
}
