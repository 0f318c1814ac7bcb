/*
 * Finds link servers by listening for UDP broadcast announcements on each configured port, and
 * keeps a table of the servers heard from recently. Each datagram is read as ASCII JSON into
 * RPLinkServerInfo. Only announcements whose pluginName is "UnityLink" are stored, keyed by
 * serverName:streamPort, so a repeat from the same server replaces its entry. Reading the table
 * through Servers first drops entries more than five seconds old. GetServers turns the table into
 * the choices offered by the receiver inspector.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

using UnityEngine;

namespace LannoTix
{
    class CalvaVoPlugin : MonoBehaviour
    {
        private readonly ConcurrentDictionary<string, RPLinkServer> _servers = new ConcurrentDictionary<string, RPLinkServer>();
        private readonly ConcurrentDictionary<int, UdpClient> udps = new ConcurrentDictionary<int, UdpClient>();
        /// <summary>
        /// A port of 0 is skipped, and a port listed twice is bound only once.
        /// </summary>
        public int[] ListenPorts = new int[] { 33000 };
        public string[] GetServers()
        {
            // Entry 0 is always "Select", followed by one "address:streamPort/subject" string for
            // each subject of each live server; the address is the sender of the announcement.
            return new string[] { "Select" }.Concat(Servers.Values.SelectMany(server => server.info.subjects.Select(subject => $"{server.endPoint.Address}:{server.info.streamPort}/{subject}"))).ToArray();
        }

        private ConcurrentDictionary<string, RPLinkServer> Servers
        {
            get
            {
                // The list is copied with ToList so that entries can be removed from the
                // dictionary during the loop.
                foreach (var item in _servers.Where(item => item.Value.Expired()).ToList())
                    _servers.Remove(item.Key, out _);
                return _servers;
            }
        }

        public void OnListenPortsChange()
        {
            Debug.Log("CalvaVoPlugin: OnListenPortsChange");

            // Every socket is closed before rebinding, so a port that stays in the list can be
            // bound again.
            foreach (var (port, udp) in udps)
                udp.Dispose();
            udps.Clear();

            foreach (var port in ListenPorts)
            {
                if (udps.ContainsKey(port) || port == 0)
                    continue;
                var udp = udps[port] = new UdpClient(port) { EnableBroadcast = true };
                udp.StartReceiveLoop((sender, result) =>
                {
                    var info = JsonUtility.FromJson<RPLinkServerInfo>(Encoding.ASCII.GetString(result.Buffer));

                    if (!_servers.ContainsKey(info.ToString()))
                    {
                        Debug.Log($"\tCalvaVoPlugin: UdpClient: OnData: \"{info}\"");
                    }

                    if (info.pluginName == "UnityLink")
                        _servers[info.ToString()] = new RPLinkServer { info = info, endPoint = result.RemoteEndPoint };
                }, (sender) =>
                {
                    Debug.Log($"\tCalvaVoPlugin: UdpClient {port} end");
                });
            }
        }

        public void Start()
        {
            OnListenPortsChange();
        }

        public void OnDisable()
        {
            Debug.Log("CalvaVoPlugin: OnDisable");
            
            foreach (var (port, udp) in udps)
                udp.Dispose();
        }
    }
}
