namespace KactusDiscovery
{
    using System;
    using System.ServiceModel;
    using System.Xml;

    /// <summary>
    /// Builds the net.tcp channel to the application server at net.tcp://{valueA}:{valueB}/KNmPadiaWCF,
    /// with no security and message limits raised above the 64 KB default, so large replies can be read.
    /// </summary>
    public class ServiceWrapper<T>
    {
        // Fields
        private readonly T channel;

        // Methods
        public ServiceWrapper(string valueA, string valueB)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/KNmPadiaWCF");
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
