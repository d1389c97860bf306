/*
 * Discovers devices over UDP. Each WriteAsync empties the response bag and sends the same datagram
 * several times, either to one address or as a broadcast out of every IPv4 interface. Replies are
 * collected in UdpDeviceList by listener tasks blocked in ReceiveAsync. After a fixed wait the
 * sockets are closed, each receive fails and its loop ends, and WriteAsync returns only after all
 * listeners have finished. The stream interface's read, write and connection members do nothing,
 * so replies are available only through UdpDeviceList.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    internal class UdpClientAdapter : StreamAdapter, IVsxStreamResource
    {
        private readonly int _delayBetweenUdpChallengesMs;

        /// <summary>
        /// Broadcast discovery is sent to this port; direct sends use VsxPortDirect.
        /// </summary>
        private const int VsxPortBroadcast = 50005;

        private const int VsxPortDirect = 50004;

        /// <summary>
        /// A concurrent bag because several listen tasks add to it at once. Entries are unordered,
        /// and one device may appear several times, for example once per challenge when it answers
        /// both of the default two sends.
        /// </summary>
        public ConcurrentBag<Tuple<IPAddress, int, byte[]>> UdpDeviceList { get; } = new();

        /// <summary>
        /// Broadcast, the default, selects broadcast mode; any other address selects a direct send
        /// to that address. The getter is private.
        /// </summary>
        public IPAddress UdpIp { private get; set; } = IPAddress.Broadcast;

        public UdpClientAdapter()
        {
            // By default, two sends 5 ms apart.
            NumberOfUDPChallenges = 2;
            _delayBetweenUdpChallengesMs = 5;
        }

        /// <summary>
        /// Zero or less sends nothing, yet the waits after sending still run.
        /// </summary>
        public int NumberOfUDPChallenges { get; set; }

        /// <summary>
        /// The first size bytes of buffer are sent. Returns false only when the direct path cannot
        /// bind or send; the broadcast paths return true even when no interface produced a socket.
        /// </summary>
        public async Task<bool> WriteAsync(byte[] buffer, int offset, int size)
        {
            while (UdpDeviceList.TryTake(out _))
            {
            }

            // object.Equals compares addresses by value, so any IPAddress equal to the broadcast
            // address counts as broadcast.
            if (!Equals(UdpIp, IPAddress.Broadcast))
            {
                return await WriteDirect(buffer, size, UdpIp);
            }

            // Linux and other Unix platforms take the path that uses separate receive sockets.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return await WriteBroadcastLinux(buffer, size);
            }

            return await WriteBroadcast(buffer, size);
        }

        private async Task<bool> WriteDirect(byte[] buffer, int size, IPAddress ipAddress)
        {
            var udpDiscoveryDirectAddress = new IPEndPoint(ipAddress, VsxPortDirect);
            var udpClient = new UdpClient(ipAddress.AddressFamily);
            try
            {
                // Binds to the wildcard address of the target's family on an ephemeral port; an
                // unsupported family throws inside the try and returns false.
                udpClient.Client.Bind(new IPEndPoint(
                    ipAddress.AddressFamily switch
                    {
                        AddressFamily.InterNetwork => IPAddress.Any,      // IPv4
                        AddressFamily.InterNetworkV6 => IPAddress.IPv6Any, // IPv6
                        _ => throw new NotSupportedException("Unknown AddressFamily")
                    },
                    0));
            }
            catch
            {
                return false;
            }

            // Listening starts before the first send so that an early reply is not lost.
            Task listenTask = Listen(udpClient);

            try
            {
                for (int i = 0; i < NumberOfUDPChallenges; i++)
                {
                    await udpClient.SendAsync(buffer, size, udpDiscoveryDirectAddress);

                    if (i < NumberOfUDPChallenges - 1)
                    {
                        await Task.Delay(_delayBetweenUdpChallengesMs);
                    }
                }
            }
            catch
            {
                udpClient.Close();
                return false;
            }

            // Replies are collected for 200 ms after the last send; with two challenges the whole
            // exchange takes about 5 + 200 ms plus send time. Closing the socket ends the
            // listener, which is then awaited.
            await Task.Delay(200);
            udpClient.Close();
            await listenTask;

            return true;
        }

        private async Task<bool> WriteBroadcast(byte[] buffer, int size)
        {
            //here the hardware needs to be hit directly hard coded.
            var udpDiscoveryBroadcastAddress = new IPEndPoint(IPAddress.Broadcast, VsxPortBroadcast);
            List<UdpClient> socketList = new List<UdpClient>();
            List<Task> listenTasks = new List<Task>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var info in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses that have a subnet mask get a socket.
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork || info.IPv4Mask == null)
                    {
                        continue;
                    }

                    try
                    {
                        var udpClient = new UdpClient
                        {
                            EnableBroadcast = true,
                        };
                        // Binding to the interface address makes the broadcast leave through that
                        // interface; addresses that fail to bind are skipped.
                        udpClient.Client.Bind(new IPEndPoint(info.Address, 0));
                        socketList.Add(udpClient);
                        listenTasks.Add(Listen(udpClient));
                    }
                    catch
                    {
                        // intentionally ignored
                    }
                }
            }

            try
            {
                // Each round sends once from every socket, with the pause only between rounds.
                for (int i = 0; i < NumberOfUDPChallenges; i++)
                {
                    foreach (var udpClient in socketList)
                    {
                        await udpClient.SendAsync(buffer, size, udpDiscoveryBroadcastAddress);
                    }

                    if (i < NumberOfUDPChallenges - 1)
                    {
                        await Task.Delay(_delayBetweenUdpChallengesMs);
                    }
                }

                // wait for potential answer, as soon as time up close the sockets and return 
                await Task.Delay(1500);
            }
            finally
            {
                // Sockets are closed even when a send throws; the exception then propagates
                // without the listeners being awaited.
                foreach (var udpClient in socketList)
                {
                    udpClient.Close();
                }
            }

            foreach (var task in listenTasks)
            {
                await task;
            }

            return true;
        }

        private async Task<bool> WriteBroadcastLinux(byte[] buffer, int size)
        {
            //here the hardware needs to be hit directly hard coded.
            var udpDiscoveryBroadcastAddress = new IPEndPoint(IPAddress.Broadcast, VsxPortBroadcast);
            List<UdpClient> socketListTransmitter = new List<UdpClient>();
            List<UdpClient> socketListReceiver = new List<UdpClient>();
            List<Task> listenTasks = new List<Task>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork || info.IPv4Mask == null)
                    {
                        continue;
                    }

                    try
                    {
                        var udpTransmitterClient = new UdpClient
                        {
                            EnableBroadcast = true,
                            ExclusiveAddressUse = false, // mandatory for Linux
                        };
                        // The transmitter sends from the interface address, and the receiver below
                        // binds to the wildcard address on the same port, which
                        // ExclusiveAddressUse = false allows.
                        udpTransmitterClient.Client.Bind(new IPEndPoint(info.Address, 0));
                        socketListTransmitter.Add(udpTransmitterClient);

                        var udpReceiverClient = new UdpClient
                        {
                            EnableBroadcast = true,
                            ExclusiveAddressUse = false, // mandatory for Linux
                        };
                        // When the transmitter has no local endpoint, the receiver stays unbound.
                        if (udpTransmitterClient.Client.LocalEndPoint != null)
                        {
                            udpReceiverClient.Client.Bind(new IPEndPoint(IPAddress.Any, ((IPEndPoint)udpTransmitterClient.Client.LocalEndPoint)?.Port ?? 0));
                        }
                        socketListReceiver.Add(udpReceiverClient);
                        listenTasks.Add(Listen(udpReceiverClient));
                    }
                    catch
                    {
                        // intentionally ignored
                    }
                }
            }

            try
            {
                // it looks like some devices need a few ms to become ready
                await Task.Delay(500);
                // Here the pause follows each socket's send rather than each round. With three
                // sockets and two challenges, the first round adds 3 × 5 = 15 ms and the second
                // adds none, so the call waits about 500 + 15 + 1500 ms.
                for (int i = 0; i < NumberOfUDPChallenges; i++)
                {
                    foreach (var udpClient in socketListTransmitter)
                    {

                        await udpClient.SendAsync(buffer, size, udpDiscoveryBroadcastAddress);
                        if (i < NumberOfUDPChallenges - 1)
                        {
                            await Task.Delay(_delayBetweenUdpChallengesMs);
                        }
                    }
                }

                // wait for potential answer, as soon as time up close the sockets and return 
                await Task.Delay(1500);
            }
            finally
            {
                foreach (var udpClient in socketListTransmitter)
                {
                    udpClient.Close();
                }

                foreach (var udpClient in socketListReceiver)
                {
                    udpClient.Close();
                }
            }

            foreach (var task in listenTasks)
            {
                await task;
            }
            return true;
        }
        /// <summary>
        /// Runs until ReceiveAsync throws, which happens once the socket is closed; any exception
        /// ends the loop silently. Empty datagrams are skipped.
        /// </summary>
        private async Task Listen(UdpClient udpClient)
        {
            bool runLoop = true;
            while (runLoop)
            {
                try
                {
                    UdpReceiveResult receiveResult = await udpClient.ReceiveAsync();
                    if (receiveResult.Buffer.Length == 0)
                    {
                        continue;
                    }

                    UdpDeviceList.Add(Tuple.Create(receiveResult.RemoteEndPoint.Address, receiveResult.RemoteEndPoint.Port, receiveResult.Buffer));
                }
                catch
                {
                    runLoop = false;
                }
            }
        }

        /// <summary>
        /// The remaining stream members do nothing: ReadAsync completes with 0, Write and Connect
        /// do nothing, Disconnect returns false, and Connected and DataAvailable are false.
        /// </summary>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int size, CancellationToken cts)
        {
            return await Task.FromResult(0);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
        }
        public int InfiniteTimeout => 0;

        public int ReadTimeout { get; set; }

        public int WriteTimeout { get; set; }

        public void Connect() { }
        public bool Disconnect() { return false; }

        public void DiscardInBuffer() { }
        public bool Connected => false;

        public bool DataAvailable => false;
    }
}
