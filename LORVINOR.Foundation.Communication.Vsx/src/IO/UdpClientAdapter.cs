/*
 * Discovers devices by UDP broadcast. Write binds one UdpClient per IPv4 interface address, starts
 * a listener thread on each, broadcasts the given bytes to port 50005 a set number of times,
 * waits, and then closes the clients. Each reply received is stored in UdpDeviceList as sender
 * address, sender port and payload, under a lock on the list. Write and the listener threads share
 * the list and the _doThreadRun flag. The remaining members return fixed values, so discovery
 * results are only available through UdpDeviceList.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    internal class UdpClientAdapter : StreamAdapter, IVsxStreamResource
    {
        /// <summary>
        /// Loop flag read by every listener thread. It is cleared only after the broadcast window,
        /// and it is closing the clients that actually unblocks Receive.
        /// </summary>
        private bool _doThreadRun;
        /// <summary>
        /// Overwritten for each interface, so only the last thread started is referenced.
        /// </summary>
        private Thread _listenerThread;
        private IPEndPoint _udpDiscoveryBroadcastAddress;
        private int _delayBetweenUDPChallanges_ms;

        private const int _vsxPort = 50005;
        /// <summary>
        /// Only seeds the endpoint passed to Receive, which replaces it with the actual sender.
        /// </summary>
        private int _deviceControllerPort = 50006;

        /// <summary>
        /// Write clears this list at the start of each discovery, so it holds replies from the
        /// latest round only.
        /// </summary>
        public List<Tuple<IPAddress, int, byte[]>> UdpDeviceList { get; } = new List<Tuple<IPAddress, int, byte[]>>();

        public UdpClientAdapter()
        {
            _udpDiscoveryBroadcastAddress = new IPEndPoint(IPAddress.Broadcast, _vsxPort);
            NumberOfUDPChallenges = 2;
            _delayBetweenUDPChallanges_ms = 5;
            _doThreadRun = true;
        }
        public int NumberOfUDPChallenges { get; set; }

        public void Write(byte[] buffer, int offset, int size)
        {
            lock (UdpDeviceList)
            {
                UdpDeviceList.Clear();
            }

            _doThreadRun = true;

            List<UdpClient> udpClientList = new List<UdpClient>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses with a subnet mask get a client, matching the IPv4
                    // broadcast target.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.IPv4Mask != null)
                    {
                        try
                        {
                            UdpClient udpClient = new UdpClient();
                            // Port 0 lets the OS choose a free local port, and replies arrive on
                            // that port.
                            udpClient.Client.Bind(new IPEndPoint(ip.Address, 0));
                            // Added only after Bind succeeds, so an address that cannot be bound
                            // is skipped entirely.
                            udpClientList.Add(udpClient);

                            _listenerThread = new Thread(Listen);
                            _listenerThread.Start(udpClient);
                        }
                        catch
                        {
                            //Failed to use the interface for comm, that's ok...just move on
                        }
                    }
                }
            }

            try
            {
            for (int i = 0; i < NumberOfUDPChallenges; i++)
            {
                foreach (UdpClient udpClient in udpClientList)
                {
                    // Sends the first size bytes of buffer to the broadcast address on port 50005.
                    udpClient.Send(buffer, size, _udpDiscoveryBroadcastAddress);

                    //Wait delay time before sending out next UDP Challenge
                    if(i < (NumberOfUDPChallenges - 1))
                    {
                        // The delay follows each send in every round except the last. Example: 2
                        // challenges and 3 clients give three 5 ms sleeps in round one and none in
                        // round two.
                        Thread.Sleep(_delayBetweenUDPChallanges_ms);
                    }
                }
            }

            //After a delay, signal the thread to exit
            Thread.Sleep(1500);
            }
            finally
            {
            // Runs even if a Send throws, so the listeners are always told to stop and the clients
            // are always closed.
            _doThreadRun = false;

            //Close the clients, this will kill blocking Read threads
            foreach (UdpClient udpClient in udpClientList)
            {
                // Closing makes the blocked Receive throw, and the listener then leaves its loop
                // because the flag is already false.
                udpClient.Close();
            }
            }
        }

        public int Read(byte[] buffer, int offset, int size)
        {
            // Always 0; replies are read from UdpDeviceList instead.
            return 0;
        }

        private void Listen(object udpClientObject)
        {
            UdpClient udpClient = udpClientObject as UdpClient;

            while (_doThreadRun)
            {
                IPEndPoint groupEP = new IPEndPoint(IPAddress.Broadcast, _deviceControllerPort);
                bool succeeded = true;
                byte[] receivedBytes = null;

                //Blocking Receive call.....will close when socket is closed from UI thread
                try
                {
                    // Blocks until a datagram arrives or the client is closed.
                    receivedBytes = udpClient.Receive(ref groupEP);
                }
                catch
                {
                    //This is a valid scenario
                    succeeded = false;
                }

                if (succeeded)
                {
                    // Records the reply using the sender endpoint that Receive filled in.
                    Process(receivedBytes, groupEP, udpClient.Client.LocalEndPoint as IPEndPoint);
                }
            }
        }

        /// <summary>
        /// Appends one entry per datagram, so repeated replies from the same device across
        /// challenges are all kept.
        /// </summary>
        protected void Process(byte[] receivedBytes, IPEndPoint ep, IPEndPoint adapter)
        {
            lock (UdpDeviceList)
            {
                UdpDeviceList.Add(Tuple.Create(ep.Address, ep.Port, receivedBytes));
            }
        }

        public int InfiniteTimeout => 0;

        public int ReadTimeout
        {
            get { return 0; }
            set { }
        }

        public int WriteTimeout
        {
            get { return 0; }
            set { }
        }

        public void Connect()
        {
        }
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
