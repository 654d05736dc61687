/*
 * Listens for TCP clients on port 9099 on every IPv4 interface, starting from the constructor. It
 * answers a message containing "GetSettings" with the EftPosSettings list, read fresh from
 * Settings.json and serialized to JSON. Each accept re-arms the next one, so listening continues
 * after errors. Each connection gets one receive of up to 1024 bytes, at most one reply, and is
 * then closed. ServerIps lists the machine's active non-loopback IPv4 addresses.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using IxviRo;

namespace IxviRo
{
    public class SettingsServer
    {
        private Socket _sockerServer;

        public List<string> ServerIps { get; set; } = new List<string>();

        public SettingsServer()
        {
            _sockerServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Bind throws if the port is already in use, which makes construction fail.
            _sockerServer.Bind(new IPEndPoint(IPAddress.Any, 9099));
            _sockerServer.Listen(50);
            _sockerServer.BeginAccept(new AsyncCallback(AcceptCallback), null);
            LoadLocalIPs();
        }

        /// <summary>
        /// Only Ethernet and Wi-Fi adapters that are up count. The list is appended to without
        /// being cleared, so each call adds the addresses again.
        /// </summary>
        public void LoadLocalIPs()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                            {
                                ServerIps.Add(address.Address.ToString());
                            }
                        }
                    }
                }
            }
        }

        void AcceptCallback(IAsyncResult AR)
        {
            try
            {
                Thread.Sleep(100);
                Socket socket = _sockerServer.EndAccept(AR);

                Logger.Info("Client connected: " + socket.RemoteEndPoint.ToString());

                // Each connection reads into its own buffer.
                var buffer = new byte[1024];
                // The socket is passed as async state, and ReceiveCallback reads it back from
                // AR.AsyncState.
                socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, ar => ReceiveCallback(ar, buffer), socket);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                // Re-arming in finally keeps the server accepting even when EndAccept or the
                // logging fails.
                _sockerServer.BeginAccept(new AsyncCallback(AcceptCallback), null);
            }
        }

        void ReceiveCallback(IAsyncResult AR, byte[] buffer)
        {
            try
            {
                Socket socket = (Socket)AR.AsyncState;
                // A return of 0 means the client closed its side; the text is then empty, no reply
                // is sent, and the socket is closed.
                int received = socket.EndReceive(AR);
                byte[] dataBuf = new byte[received];
                Array.Copy(buffer, dataBuf, received);
                // Encoding.Default is the system ANSI code page, and the reply is encoded with it
                // as well.
                string text = Encoding.Default.GetString(dataBuf);

                Logger.Info("Received message: " + text);

                try
                {
                    ResponseToClient(text, socket);
                }
                catch { }
                // Closed whatever the message was; a GetSettings answer has closed it already.
                socket.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ResponseToClient(string Message, Socket Socket)
        {
            if (string.IsNullOrEmpty(Message)) return;

            try
            {
                // This is a substring match, so "GetSettings" anywhere in the message, including
                // trailing newlines, triggers the reply.
                if (Message.Contains("GetSettings"))
                {
                    // If the file cannot be loaded, the defaults' empty list is sent as "[]".
                    string json = JsonConvert.SerializeObject(Settings.Load().EftPosSettings);
                    Socket.Send(Encoding.Default.GetBytes(json));
                    Socket.Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }

}
