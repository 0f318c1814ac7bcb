using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Scripting;

namespace LannoTix
{
    [RequireComponent(typeof(CalvaVoRetargeter))]
    class CalvaVoReceiver : MonoBehaviour
    {
        private UdpClient udp;
        public CalvaVoRetargeter retargeter;
        
        [HideInInspector]
        public string server;
        /// <summary>
        /// The dictionary is replaced with a new one on each morph frame rather than updated in
        /// place, so a reference taken by a reader always holds one complete frame.
        /// </summary>
        public Dictionary<string, float> LatestBlendShapes { get; private set; } = new Dictionary<string, float>();

        public event EventHandler<string> OnClose;
        
        public void Start()
        {
            if (retargeter == null)
                retargeter = GetComponent<CalvaVoRetargeter>();
            // Server holds the "address:port/subject" text chosen in the inspector. If it is
            // empty, StartServer stops after closing any old socket.
            StartServer("calvavo://" + server);
        }

        private void Reset()
        {
            if (retargeter == null)
                retargeter = GetComponent<CalvaVoRetargeter>();
        }

        public void OnDisable()
        {
            udp?.Dispose();
        }

        private void OnData(UdpClient client, UdpReceiveResult result)
        {
            try
            {
                // Parse is lazy, so a short or malformed datagram throws inside this loop and is
                // logged by the catch below. Frames read before the error have already been
                // applied.
                foreach (var (type, data) in FrameParser.Parse(result.Buffer))
                {
                    switch (type)
                    {
                        case FrameType.MORPHS:
                            var morphs = new Dictionary<string, float>();
                            var body_data = (float[])data;
                            // Values are mapped by position through BlendShapesMap.names, and the
                            // entries before index 17 are not stored.
                            for (var i = 17; i < body_data.Length; i++)
                            {
                                morphs[BlendShapesMap.names[i]] = body_data[i];
                            }
                            LatestBlendShapes = morphs;
                            break;
                        case FrameType.IKRIG:
                            if (retargeter != null)
                                retargeter.rig = (IKRig)data;
                            break;
                        case FrameType.DISCONNECT:
                            client?.Dispose();
                            OnClose?.Invoke(this, null);
                            break;
                        case FrameType.ROTATIONS:
                            break;
                        case FrameType.TRANSLATIONS:
                            break;
                        case FrameType.OBJECTS:
                            break;
                        case FrameType.COLLIDERS:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"\tCalvaVoReceiver: OnData: {ex.Message}");
            }
        }

        public void StartServer(string server)
        {
            Debug.Log($"\tCalvaVoReceiver: StartServer: \"{server}\"");

            // Any previous socket is closed before the input is checked, so an invalid server
            // string leaves the receiver disconnected.
            udp?.Dispose();

            if (string.IsNullOrEmpty(server))
                return;

            if (!Uri.TryCreate(server, UriKind.Absolute, out var uri))
                return;

            // The host must be a literal IP address; a host name fails to parse and makes the
            // method return.
            if (!IPAddress.TryParse(uri.Host, out var address))
                return;

            IPEndPoint ep = new IPEndPoint(address, uri.Port);

            string subject = uri.Segments[uri.Segments.Length - 1];
            var synchronizationContext = SynchronizationContext.Current;
            string name = gameObject.name;
            var udpClient = new UdpClient();
            // After Connect, the socket sends to this endpoint by default and receives datagrams
            // only from it.
            udpClient.Connect(ep);
            udpClient.StartReceiveLoop(OnData, (s) =>
            {
                // The end callback is posted to the captured context, so Debug.Log and ResetPose
                // run on that thread.
                synchronizationContext.Post(_ =>
                {
                    Debug.Log($"\tCalvaVoReceiver: {name} {server} udp end");

                    retargeter.ResetPose();
                }, null);
            });
            Task.Run(async () =>
            {
                byte[] datagram = Encoding.ASCII.GetBytes($"unity:{subject}");
                while (true)
                {
                    udpClient.Send(datagram, datagram.Length);

                    // Once the socket is disposed, Send throws and the task ends.
                    await Task.Delay(2000);
                }
            });
            udp = udpClient;
        }
    }
}
