// Stand-in for the NDde library, which wraps Windows' DDE functions. It holds only the members that
// ARSDDE calls. A DDE server registers a service and topic by listening on 127.0.0.1 and writing
// its port into the file "NDde.<service>.<topic>.port" in the temp folder; a conversation is one TCP connection
// that carries one request line and one reply line at a time.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NDde
{
    public class DdeException : Exception
    {
        public DdeException(string message) : base(message)
        {
        }
    }
}

namespace NDde.Client
{
    public class DdeClient
    {
        readonly string service;
        readonly string topic;
        TcpClient connection;
        StreamReader reader;
        StreamWriter writer;

        public DdeClient(string service, string topic)
        {
            this.service = service;
            this.topic = topic;
        }

        public bool IsConnected
        {
            get { return connection != null && connection.Connected; }
        }

        public void Connect()
        {
            try
            {
                int port = int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "NDde." + service + "." + topic + ".port")).Trim());
                connection = new TcpClient("127.0.0.1", port);
                reader = new StreamReader(connection.GetStream(), new UTF8Encoding(false));
                writer = new StreamWriter(connection.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is FormatException)
            {
                throw new DdeException(string.Format("No server answered for service {0} and topic {1}: {2}", service, topic, e.Message));
            }
        }

        public string Request(string item, int timeout)
        {
            if (!IsConnected)
            {
                throw new DdeException("The client is not connected.");
            }
            string reply;
            try
            {
                connection.ReceiveTimeout = timeout;
                writer.WriteLine(item);
                reply = reader.ReadLine();
            }
            catch (IOException e)
            {
                throw new DdeException(string.Format("No reply to {0} within {1} ms: {2}", item, timeout, e.Message));
            }
            if (reply == null)
            {
                throw new DdeException("The server ended the conversation.");
            }
            return reply;
        }
    }
}
