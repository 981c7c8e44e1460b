// Replacement for Apache.NMS, Apache.NMS.ActiveMQ and Apache.NMS.ActiveMQ.Commands, which NuGet
// does not serve. It holds only the members that the library calls, and speaks STOMP 1.1 over TCP
// to a real ActiveMQ broker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Apache.NMS.ActiveMQ.Commands;

namespace Apache.NMS
{
    public enum MsgDeliveryMode { Persistent, NonPersistent }

    public enum MsgPriority { Normal = 4 }

    public interface ITopic { }

    public interface ITemporaryQueue { }

    public interface IConnection
    {
        TimeSpan RequestTimeout { get; set; }
        string ClientId { get; set; }
        void Start();
        ISession CreateSession();
        void Close();
    }

    public interface ISession
    {
        ITopic GetTopic(string name);
        IMessageProducer CreateProducer();
        ITemporaryQueue CreateTemporaryQueue();
    }

    public interface IMessageProducer
    {
        TimeSpan RequestTimeout { get; set; }
        void Send(ITopic destination, ActiveMQTextMessage message, MsgDeliveryMode deliveryMode, MsgPriority priority, TimeSpan timeToLive);
    }
}

namespace Apache.NMS.ActiveMQ.Commands
{
    /// <summary>
    /// A STOMP destination such as /topic/name or /temp-queue/name.
    /// </summary>
    public class ActiveMQDestination : ITopic, ITemporaryQueue
    {
        public ActiveMQDestination(string stompName)
        {
            StompName = stompName;
        }

        public string StompName { get; }
    }

    public class ActiveMQTextMessage
    {
        public ActiveMQTextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public ActiveMQDestination ReplyTo { get; set; }
        public string NMSMessageId { get; set; }
    }
}

namespace Apache.NMS.ActiveMQ
{
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ConnectionFactory
    {
        private readonly Uri brokerUri;

        /// <param name="brokerUri">tcp://host:port of the broker's STOMP connector.</param>
        public ConnectionFactory(string brokerUri)
        {
            this.brokerUri = new Uri(brokerUri);
        }

        public IConnection CreateConnection()
        {
            return new StompConnection(brokerUri.Host, brokerUri.Port);
        }
    }

    /// <summary>
    /// One TCP connection; a session keeps no state of its own here, so the connection is its own
    /// session. Each request waits for the broker's answer (CONNECTED or RECEIPT) before it returns.
    /// </summary>
    class StompConnection : IConnection, ISession
    {
        private readonly string host;
        private readonly int port;
        private readonly object sync = new object();
        private TcpClient client;
        private NetworkStream stream;
        private int lastReceipt;

        internal StompConnection(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public string ClientId { get; set; }

        public void Start()
        {
            client = new TcpClient(host, port);
            stream = client.GetStream();
            Request("CONNECT", new Dictionary<string, string>
            {
                ["accept-version"] = "1.1",
                ["host"] = host,
                ["client-id"] = ClientId,
                ["heart-beat"] = "0,0"
            }, null, RequestTimeout);
        }

        public ISession CreateSession()
        {
            return this;
        }

        public ITopic GetTopic(string name)
        {
            return new ActiveMQDestination("/topic/" + name);
        }

        public ITemporaryQueue CreateTemporaryQueue()
        {
            // This only names a destination and sends nothing to the broker, unlike the ActiveMQ
            // NMS session, which registers the temporary queue with the broker when it creates it.
            return new ActiveMQDestination("/temp-queue/" + Guid.NewGuid().ToString("N"));
        }

        public IMessageProducer CreateProducer()
        {
            return new StompProducer(this);
        }

        public void Close()
        {
            lock (sync)
            {
                if (stream == null)
                    return;
                try
                {
                    Write("DISCONNECT", new Dictionary<string, string>(), null);
                }
                catch (IOException)
                {
                }
                client.Close();
                stream = null;
            }
        }

        /// <summary>
        /// Writes one frame and reads the broker's answer: CONNECTED for CONNECT, else the RECEIPT
        /// that the frame asks for. An ERROR frame throws; a closed or broken connection throws
        /// ConnectionClosedException.
        /// </summary>
        internal void Request(string command, Dictionary<string, string> headers, string body, TimeSpan timeout)
        {
            lock (sync)
            {
                if (stream == null)
                    throw new ConnectionClosedException("The connection to " + host + ":" + port + " is closed");
                string expected = "CONNECTED";
                if (command != "CONNECT")
                {
                    expected = "RECEIPT";
                    headers["receipt"] = (++lastReceipt).ToString();
                }
                string answer;
                try
                {
                    client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
                    Write(command, headers, body);
                    answer = ReadFrame(stream);
                }
                catch (IOException e)
                {
                    client.Close();
                    stream = null;
                    throw new ConnectionClosedException("The connection to " + host + ":" + port + " is broken", e);
                }
                if (!answer.StartsWith(expected + "\n"))
                    throw new InvalidOperationException(command + " was answered with " + answer);
            }
        }

        private void Write(string command, Dictionary<string, string> headers, string body)
        {
            StringBuilder frame = new StringBuilder(command).Append('\n');
            foreach (KeyValuePair<string, string> header in headers)
                frame.Append(header.Key).Append(':').Append(header.Value).Append('\n');
            frame.Append('\n').Append(body).Append('\0');
            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one frame up to its closing NUL, passing over the blank lines between frames.
        /// </summary>
        internal static string ReadFrame(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != 0)
            {
                if (b < 0)
                    throw new IOException("The broker closed the connection");
                if (bytes.Count > 0 || b != '\n')
                    bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    class StompProducer : IMessageProducer
    {
        private readonly StompConnection connection;

        internal StompProducer(StompConnection connection)
        {
            this.connection = connection;
        }

        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public void Send(ITopic destination, ActiveMQTextMessage message, MsgDeliveryMode deliveryMode, MsgPriority priority, TimeSpan timeToLive)
        {
            message.NMSMessageId = "ID:" + Guid.NewGuid();
            // A timeToLive of zero gives an expires header equal to the current time, so the
            // broker treats the message as already expired; in NMS a zero time to live means the
            // message never expires.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                ["destination"] = ((ActiveMQDestination)destination).StompName,
                ["persistent"] = deliveryMode == MsgDeliveryMode.Persistent ? "true" : "false",
                ["priority"] = ((int)priority).ToString(),
                ["expires"] = DateTimeOffset.UtcNow.Add(timeToLive).ToUnixTimeMilliseconds().ToString()
            };
            if (message.ReplyTo != null)
                headers["reply-to"] = message.ReplyTo.StompName;
            connection.Request("SEND", headers, message.Text, RequestTimeout);
        }
    }
}
