/*
 * Hands each datagram a UdpClient receives to a callback on a background task, and calls an end
 * callback once that loop stops.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LannoTix
{
    static class UdpClientExtension
    {
        internal static void StartReceiveLoop(this UdpClient client, Action<UdpClient, UdpReceiveResult> onReceive, Action<UdpClient> onEnd)
        {
            Task.Run(async () =>
            {
                // The loop exits only when receiving or onReceive throws.
                while (true)
                {
                    onReceive(client, await client.ReceiveAsync());
                }
            }).ContinueWith(task =>
            {
                onEnd(client);
            });
        }
    }
}
