using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Apache.NMS.ActiveMQ;
using GALLANIX.MQ.Base;
using Xunit;

/// <summary>
/// A STOMP subscriber on the broker of client 2, reading what arrived there.
/// </summary>
sealed class Subscriber : IDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;

    public Subscriber(string destination)
    {
        Uri broker = new Uri(MQInfo.Instance.GetQConnectionString(2));
        client = new TcpClient(broker.Host, broker.Port) { ReceiveTimeout = 5000 };
        stream = client.GetStream();
        Write("CONNECT\naccept-version:1.1\nhost:" + broker.Host + "\n\n");
        Assert.StartsWith("CONNECTED\n", Read());
        Write("SUBSCRIBE\nid:0\ndestination:" + destination + "\nreceipt:1\n\n");
        Assert.StartsWith("RECEIPT\n", Read());
    }

    /// <summary>
    /// A subscriber of its own consumer queue of a VirtualTopic.
    /// </summary>
    public static Subscriber ConsumerOf(string virtualTopic)
    {
        return new Subscriber("/queue/Consumer." + Guid.NewGuid().ToString("N") + "." + virtualTopic);
    }

    /// <summary>
    /// The next message's headers and body; throws when none arrives within 5 seconds.
    /// </summary>
    public (Dictionary<string, string> headers, string body) Receive()
    {
        string frame = Read();
        int headersEnd = frame.IndexOf("\n\n");
        Assert.StartsWith("MESSAGE\n", frame);
        Dictionary<string, string> headers = frame.Substring(0, headersEnd).Split('\n').Skip(1)
            .Select(line => line.Split(':', 2)).ToDictionary(header => header[0], header => header[1]);
        return (headers, frame.Substring(headersEnd + 2));
    }

    public void Dispose()
    {
        client.Close();
    }

    private void Write(string frame)
    {
        stream.Write(Encoding.UTF8.GetBytes(frame + "\0"));
    }

    private string Read()
    {
        return StompConnection.ReadFrame(stream);
    }
}
