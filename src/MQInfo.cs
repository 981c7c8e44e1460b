using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace GALLANIX.MQ.Base
{
    /// <summary>
    /// The broker address and MQ server id of each client id, read once from MQInfo.xml in the
    /// application's base directory.
    /// </summary>
    public class MQInfo
    {
        public static MQInfo Instance { get; } = new MQInfo();

        private readonly Dictionary<int, string> addresses = new Dictionary<int, string>();
        private readonly Dictionary<int, int> servers = new Dictionary<int, int>();

        private MQInfo()
        {
            XDocument settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "MQInfo.xml"));
            foreach (XElement client in settings.Root.Elements("Client"))
            {
                int clientId = (int)client.Attribute("id");
                addresses[clientId] = (string)client.Attribute("address");
                servers[clientId] = (int)client.Attribute("server");
            }
        }

        /// <summary>
        /// The client's broker address, or null for a client not listed.
        /// </summary>
        public string GetQConnectionString(int clientId)
        {
            string address;
            return addresses.TryGetValue(clientId, out address) ? address : null;
        }

        /// <summary>
        /// The client id of the client's MQ server, or 0 for a client not listed.
        /// </summary>
        public int GetQConnectionServer(int clientId)
        {
            int server;
            return servers.TryGetValue(clientId, out server) ? server : 0;
        }
    }
}
