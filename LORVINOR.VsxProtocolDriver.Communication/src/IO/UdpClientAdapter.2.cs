/*
 * Performs UDP device discovery behind a stream-resource interface. WriteAsync is the only working
 * path. It empties UdpDeviceList, then either sends directly to UdpIp on port 50004 or, when UdpIp
 * is the broadcast address, broadcasts to port 50005 from each IPv4 interface address; Unix uses a
 * variant with separate receive sockets. Each path starts a Listen task for every receiving
 * socket, and each task adds non-empty replies to the shared bag. The path then sends the buffer
 * NumberOfUDPChallenges times, waits a fixed time for replies, and closes the sockets, which ends
 * the listeners. Finally it awaits the listeners before returning true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    internal class UdpClientAdapter : StreamAdapter, IVsxStreamResource
    {
        /// <summary>
        /// The pause between repeated sends, set to 5 ms by the constructor.
        /// </summary>
        private readonly int _delayBetweenUdpChallengesMs;
        

        /// <summary>
        /// Defaults to broadcast, so discovery broadcasts unless a specific address is set; it can
        /// be written from outside but only read inside the class.
        /// </summary>
        public IPAddress UdpIp { private get; set; } = IPAddress.Broadcast;
        private const int VsxPortBroadcast = 50005;
        private const int VsxPortDirect = 50004;

        /// <summary>
        /// Several Listen tasks add to this at the same time, hence a concurrent bag. Each entry
        /// holds the sender address, the sender port and the payload, and WriteAsync clears the bag
        /// at the start of every send.
        /// </summary>
        public ConcurrentBag<Tuple<IPAddress, int, byte[]>> UdpDeviceList { get; } = new ConcurrentBag<Tuple<IPAddress, int, byte[]>>();

        public UdpClientAdapter()
        {
            // By default each discovery sends the buffer twice.
            NumberOfUDPChallenges = 2;
            _delayBetweenUdpChallengesMs = 5;
        }

        public int NumberOfUDPChallenges { get; set; }

        /// <summary>
        /// Emptying the bag first leaves it holding only replies to this send.
        /// </summary>
        public async Task<bool> WriteAsync(byte[] buffer, int offset, int size)
        {
            while (UdpDeviceList.TryTake(out _)) ;
            if (!Equals(UdpIp, IPAddress.Broadcast))
            {
                return await WriteDirect(buffer, size, UdpIp);
            }

            // On Unix, broadcasting goes through WriteBroadcastLinux; every other platform uses
            // WriteBroadcast.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return await WriteBroadcastLinux(buffer, size);
            }

            return await WriteBroadcast(buffer, size);
        }

        /// <summary>
        /// Binds one socket to an ephemeral port on all interfaces and starts listening before the
        /// first send, so an early reply is not lost. It then sends to port 50004 of the target and
        /// waits 200 ms for replies.
        /// </summary>
        private async Task<bool> WriteDirect(byte[] buffer, int size, IPAddress ipAddress)
        {
            var udpDiscoveryDirectAddress = new IPEndPoint(ipAddress, VsxPortDirect);
            var udpClient = new UdpClient();

            try
            {
                udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            }
            catch
            {
                // If the bind fails, this returns false without sending anything.
                return false;
            }

            var listenTask = Listen(udpClient);
            // brief 2 messages
            for (var i = 0; i < NumberOfUDPChallenges; i++)
            {
                // For example, with NumberOfUDPChallenges set to 2, this sends twice with one 5 ms
                // pause between the sends; with 0, nothing is sent, but the 200 ms wait still
                // runs.
                await udpClient.SendAsync(buffer, size, udpDiscoveryDirectAddress);
                if (i < NumberOfUDPChallenges - 1)
                {
                    await Task.Delay(_delayBetweenUdpChallengesMs);
                }
            }

            await Task.Delay(200);
            // Closing the socket makes the pending ReceiveAsync throw, which ends Listen. Awaiting
            // the listener afterwards ensures every reply is in the bag before this returns true.
            udpClient.Close();
            await listenTask;

            return true;
        }

        /// <summary>
        /// Opens one socket for each IPv4 unicast address that has a mask, bound to that address on
        /// an ephemeral port. The broadcast therefore goes out from every such address, and a reply
        /// sent to that port is read by the same socket.
        /// </summary>
        private async Task<bool> WriteBroadcast(byte[] buffer, int size)
        {
            var udpDiscoveryBroadcastAddress = new IPEndPoint(IPAddress.Broadcast, VsxPortBroadcast);

            var socketList = new List<UdpClient>();
            var listenTasks = new List<Task>();

            // return all network interfaces
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                // return list of all unicast ip address information associated with the network interface
                var ipAddresses = networkInterface.GetIPProperties()
                    .UnicastAddresses;

                // add ipv4 address network interface to the list to send brief messages
                foreach (var ipAddress in ipAddresses)
                {
                    if (ipAddress.Address.AddressFamily != AddressFamily.InterNetwork || ipAddress.IPv4Mask == null)
                    {
                        continue;
                    }

                    // A bind failure skips only that address; the other addresses still take part.
                    try
                    {
                        var udpClient = new UdpClient {EnableBroadcast = true};
                        udpClient.Client.Bind(new IPEndPoint(ipAddress.Address, 0));
                        socketList.Add(udpClient);
                        listenTasks.Add(Listen(udpClient));
                    }
                    catch
                    {
                        // exception Address already in use
                    }
                }
            }

            // brief 2 messages
            for (var i = 0; i < NumberOfUDPChallenges; i++)
            {
                // Each round sends once from every socket and then pauses, except after the last
                // round. For example, 3 sockets and 2 rounds give 6 datagrams with a single 5 ms
                // pause.
                foreach (var udpClient in socketList)
                {
                    await udpClient.SendAsync(buffer, size, udpDiscoveryBroadcastAddress);
                }

                if (i < NumberOfUDPChallenges - 1)
                {
                    await Task.Delay(_delayBetweenUdpChallengesMs);
                }
            }

            // Replies are collected for 1.5 s after the last round. The sockets are then closed,
            // which ends every Listen task, and the tasks are awaited so the bag is complete on
            // return.
            await Task.Delay(1500);
            foreach (var udpClient in socketList)
            {
                udpClient.Close();
            }

            foreach (var task in listenTasks)
            {
                await task;
            }

            return true;
        }

        /// <summary>
        /// For each IPv4 address, creates a transmitter bound to that address on an ephemeral port
        /// and a receiver bound to any address on the same port number. Both are created with
        /// ExclusiveAddressUse set to false before binding, and only the receivers are listened on.
        /// </summary>
        private async Task<bool> WriteBroadcastLinux(byte[] buffer, int size)
        {
            // This is the same port as VsxPortBroadcast, written here as a literal.
            var udpDiscoveryBroadcastAddress = new IPEndPoint(IPAddress.Broadcast, 50005);
            var socketListTransmitter = new List<UdpClient>();
            var socketListReceiver = new List<UdpClient>();
            
            var listenTasks = new List<Task>();

            // return all network interfaces
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in networkInterfaces)
            {
                // return list of all unicast ip address information associated with the network interface
                var ipAddresses = networkInterface.GetIPProperties()
                    .UnicastAddresses;
                
                foreach (var ipAddress in ipAddresses)
                {
                    if (ipAddress.Address.AddressFamily != AddressFamily.InterNetwork || ipAddress.IPv4Mask == null)
                    {
                        continue;
                    }

                    try
                    {
                        var updClientTransmitter = new UdpClient
                            {EnableBroadcast = true, ExclusiveAddressUse = false};
                        updClientTransmitter.Client.Bind(new IPEndPoint(ipAddress.Address, 0));
                        socketListTransmitter.Add(updClientTransmitter);

                        var receiverSocket = new UdpClient {EnableBroadcast = true, ExclusiveAddressUse = false};
                        // The receiver takes the transmitter's ephemeral port, so replies
                        // addressed to that port can arrive on this socket.
                        receiverSocket.Client.Bind(new IPEndPoint(IPAddress.Any,
                            ((IPEndPoint) updClientTransmitter.Client.LocalEndPoint).Port));
                        socketListReceiver.Add(receiverSocket);
                        
                        listenTasks.Add(Listen(receiverSocket));
                    }
                    catch
                    {
                        // exception Address already in use
                    }
                }
            }
            
            // wait for all sockets to be ready: specifically the receiver sockets
            await Task.Delay(500);
            
            for (var i = 0; i < NumberOfUDPChallenges; i++)
            {
                foreach (var udpClientTransmitter in socketListTransmitter)
                {
                    await udpClientTransmitter.SendAsync(buffer, size, udpDiscoveryBroadcastAddress);

                    // Unlike WriteBroadcast, the pause here follows each transmitter's send, not
                    // each round. For example, 3 transmitters and 2 rounds give 6 datagrams and
                    // three 5 ms pauses, all in the first round.
                    if (i < NumberOfUDPChallenges - 1)
                    {
                        await Task.Delay(_delayBetweenUdpChallengesMs);
                    }
                }
            }
            
            await Task.Delay(1500);
            
            // Transmitters close first, then receivers. Closing the receivers ends their Listen
            // tasks, which are awaited so the bag is complete before returning true.
            foreach(var udpClientTransmitter in socketListTransmitter)
            {
                udpClientTransmitter.Close();
            }

            
            foreach (var receiverSocket in socketListReceiver)
            {
                receiverSocket.Close();
            }
            
            foreach (var task in listenTasks)
            {
                await task;
            }
            

            return true;
        }

        /// <summary>
        /// Loops until a receive throws, which closing the socket causes; any exception ends the
        /// loop without a report. Zero-length datagrams are not recorded.
        /// </summary>
        private async Task Listen(UdpClient udpClient)
        {
            var runLoop = true;
            while (runLoop)
            {
                try
                {
                    var receiveResult = await udpClient.ReceiveAsync();
                    if (receiveResult.Buffer.Length != 0)
                    {
                        UdpDeviceList.Add(
                            Tuple.Create(receiveResult.RemoteEndPoint.Address, receiveResult.RemoteEndPoint.Port,
                                receiveResult.Buffer));
                    }
                }
                catch
                {
                    runLoop = false;
                }
            }
        }

        /// <summary>
        /// The stream members from here on are inert: this always yields 0 bytes, and Write does
        /// nothing.
        /// </summary>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int size, CancellationToken cts)
        {
            return await Task.FromResult(0);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
        }

        /// <summary>
        /// InfiniteTimeout is 0, and the two timeout properties are plain stored values that
        /// nothing in this class reads.
        /// </summary>
        public int InfiniteTimeout => 0;
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public void Connect()
        {
        }

        /// <summary>
        /// Connect, DiscardInBuffer and this method do nothing here; this one always returns false,
        /// and the adapter never reports a connection or available data.
        /// </summary>
        public bool Disconnect()
        {
            return false;
        }

        public void DiscardInBuffer()
        {
        }

        public bool Connected => false;
        public bool DataAvailable => false;
    }
}
