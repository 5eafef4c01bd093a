// Stand-in for the application server: hosts KNmPadiaBD.ServiceReference.IKNmPadiaWCF over net.tcp
// (SecurityMode.None, binary session encoding) on 127.0.0.1, one KNmPadiaService per connection, which
// is the WCF session, over one SQLite database in memory kept open while the server runs.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Xml;
    using KNmPadiaBD.ServiceReference;
    using Microsoft.Data.Sqlite;

    public class AppServerHost
    {
        // Fields
        private const string Namespace = "http://kactus";
        private const string FaultAction = "http://www.w3.org/2005/08/addressing/soap/fault";
        private readonly int port;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;
        private SqliteConnection database;

        // Methods
        public AppServerHost(int port)
        {
            this.port = port;
        }

        public void Start()
        {
            this.database = new SqliteConnection("Data Source=:memory:");
            this.database.Open();
            using (SqliteCommand command = this.database.CreateCommand())
            {
                command.CommandText = "CREATE TABLE salidas (programa, usuario, fecha); CREATE TABLE programas (codigo, ruta); CREATE TABLE rmt (empresa, datos)";
                command.ExecuteNonQuery();
            }
            this.listener = new TcpListener(IPAddress.Loopback, this.port);
            this.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this.listener.Start();
            Thread thread = new Thread(this.AcceptClients);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops listening and drops every open session, as a server that goes down does.
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
            lock (this.clients)
            {
                foreach (TcpClient client in this.clients)
                {
                    client.Close();
                }
                this.clients.Clear();
            }
            lock (this.database)
            {
                this.database.Close();
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    lock (this.clients)
                    {
                        this.clients.Add(client);
                    }
                    Thread thread = new Thread(() => this.Serve(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Reads the net.tcp preamble (version, mode, via, encoding, then preamble end) and answers it,
        /// then answers each sized envelope record until the client sends an end record.
        /// </summary>
        private void Serve(TcpClient client)
        {
            KNmPadiaService service = new KNmPadiaService(this.database);
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement { ReaderQuotas = XmlDictionaryReaderQuotas.Max }.CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    int record;
                    while ((record = ReadByte(stream)) != 0x0C)
                    {
                        stream.ReadExactly(new byte[record == 0x00 ? 2 : record == 0x02 ? ReadSize(stream) : 1]);
                    }
                    stream.WriteByte(0x0B);
                    while (ReadByte(stream) == 0x06)
                    {
                        byte[] data = new byte[ReadSize(stream)];
                        stream.ReadExactly(data);
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(data), buffers);
                        ArraySegment<byte> reply = encoder.WriteMessage(this.Dispatch(service, request, encoder.MessageVersion), int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        uint size = (uint)reply.Count;
                        for (; size >= 0x80; size >>= 7)
                        {
                            stream.WriteByte((byte)(size | 0x80));
                        }
                        stream.WriteByte((byte)size);
                        stream.Write(reply.Array, reply.Offset, reply.Count);
                    }
                    stream.WriteByte(0x07);
                }
            }
            catch (IOException)
            {
                // The client went away or the server was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (this.clients)
                {
                    this.clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Runs the contract operation named by the request's Action on the session's service. Its
        /// in and ref parameters are read from the body and its result and out and ref parameters
        /// written back; any exception goes back as a fault.
        /// </summary>
        private Message Dispatch(KNmPadiaService service, Message request, MessageVersion version)
        {
            Message reply;
            try
            {
                MethodInfo method = null;
                OperationContractAttribute operation = null;
                foreach (MethodInfo candidate in typeof(IKNmPadiaWCF).GetMethods())
                {
                    operation = candidate.GetCustomAttribute<OperationContractAttribute>();
                    if (operation.Action == request.Headers.Action)
                    {
                        method = candidate;
                        break;
                    }
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                XmlDictionaryReader body = request.GetReaderAtBodyContents();
                body.ReadStartElement(method.Name, Namespace);
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        args[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(body);
                    }
                }
                object result = method.Invoke(service, BindingFlags.DoNotWrapExceptions, null, args, null);
                MemoryStream buffer = new MemoryStream();
                using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(buffer))
                {
                    writer.WriteStartElement(method.Name + "Response", Namespace);
                    if (method.ReturnType != typeof(void))
                    {
                        Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                    }
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType.IsByRef)
                        {
                            Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, args[i]);
                        }
                    }
                    writer.WriteEndElement();
                }
                reply = Message.CreateMessage(version, operation.ReplyAction, XmlDictionaryReader.CreateTextReader(buffer.ToArray(), XmlDictionaryReaderQuotas.Max));
            }
            catch (Exception exception)
            {
                FaultException fault = exception as FaultException;
                // Every exception, not only a FaultException, goes back with its own message under
                // the code Receiver, and the session keeps serving. A WCF service instead sends a
                // generic internal-error text for other exceptions unless exception details are
                // turned on, and faults the sessionful channel.
                reply = Message.CreateMessage(version, fault != null ? fault.Code : new FaultCode("Receiver"), exception.Message, FaultAction);
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Namespace, new Type[] { typeof(object[]) });
        }

        private static int ReadByte(Stream stream)
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return value;
        }

        /// <summary>
        /// Reads a record size: 7 bits a byte, lowest first, the high bit set on all but the last.
        /// </summary>
        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int value = ReadByte(stream);
                size |= (value & 0x7F) << shift;
                if (value < 0x80)
                {
                    return size;
                }
            }
        }
    }
}
