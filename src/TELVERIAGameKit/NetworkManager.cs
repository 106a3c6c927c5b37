// Network kit: the race-server link (framed NetPackages) and the device link (JSON lines), read on background threads.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using TELVERIAGameKit.Entites;

namespace TELVERIAGameKit
{
    public class NetworkManager
    {
        /// <summary>
        /// STATE events carry only NetworkState. DATA events carry ClientPacket for CLIENT or
        /// ServerPacket for SERVER, with NetworkState set to CONNECTED.
        /// </summary>
        public class NetworkManagerEventArgs : EventArgs
        {
            public NetworkManagerEventArgs(DataFrom dataFrom, DataType dataType, NetworkState networkState,
                ClientPacket clientPacket, NetPackage serverPacket)
            {
                DataFrom = dataFrom;
                DataType = dataType;
                NetworkState = networkState;
                ClientPacket = clientPacket;
                ServerPacket = serverPacket;
            }

            public DataFrom DataFrom { get; }
            public DataType DataType { get; }
            public NetworkState NetworkState { get; }
            public ClientPacket ClientPacket { get; }
            public NetPackage ServerPacket { get; }
        }

        private static readonly NetworkManager instance = new NetworkManager();

        /// <summary>
        /// linkLock guards swapping the server and client fields; sendLock keeps two threads'
        /// frames from interleaving on the server stream.
        /// </summary>
        private readonly object linkLock = new object();
        private readonly object sendLock = new object();
        /// <summary>
        /// These hold the current links. Release compares them by reference, so a finishing reading
        /// thread can tell whether its TcpClient is still the current one.
        /// </summary>
        private TcpClient server;
        private TcpClient client;

        /// <summary>
        /// Raised on the background reading threads, and also on the caller's thread from Close.
        /// </summary>
        public event EventHandler<NetworkManagerEventArgs> ReceivedEvent;

        public static NetworkManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Close runs first and raises DISCONNECTED for any old link. The old reading thread then
        /// finds its client no longer in server, so Release returns false and it raises no
        /// LOSTCONNECTED.
        /// </summary>
        public void ServerConnect(string ip, int port)
        {
            Close();
            TcpClient tcp = new TcpClient();
            lock (linkLock)
            {
                server = tcp;
            }
            Start(tcp, ip, port, DataFrom.SERVER);
        }

        /// <summary>
        /// Only overwrites the field. A previous device link keeps its thread reading until its
        /// stream ends; Release then finds it replaced, so it raises nothing and does not close it.
        /// </summary>
        public void ClientConnect(string ip, int port)
        {
            TcpClient tcp = new TcpClient();
            lock (linkLock)
            {
                client = tcp;
            }
            Start(tcp, ip, port, DataFrom.CLIENT);
        }

        /// <summary>
        /// server is read once into a local, so a concurrent Close that nulls the field cannot
        /// change this call. The bytes are written as given, so callers pass a full frame from
        /// NetPackage.netPackageBytes. When not connected it returns silently; write failures are
        /// only logged.
        /// </summary>
        public void SendServerMessage(byte[] data)
        {
            TcpClient tcp = server;
            if (tcp == null || !tcp.Connected)
            {
                return;
            }
            lock (sendLock)
            {
                try
                {
                    tcp.GetStream().Write(data, 0, data.Length);
                }
                catch (Exception e)
                {
                    Debug.Log("SendServerMessage failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Affects only the race-server link. The field is swapped under the lock and the socket is
        /// closed outside it. The ending reading thread's Release then returns false, so
        /// DISCONNECTED is the only state raised.
        /// </summary>
        public void Close()
        {
            TcpClient tcp;
            lock (linkLock)
            {
                tcp = server;
                server = null;
            }
            if (tcp != null)
            {
                tcp.Close();
                Raise(DataFrom.SERVER, NetworkState.DISCONNECTED);
            }
        }

        private void Start(TcpClient tcp, string ip, int port, DataFrom from)
        {
            // A background thread does not keep the process alive, and each connect gets its own
            // thread for the life of the link.
            Thread thread = new Thread(() => Run(tcp, ip, port, from));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Run(TcpClient tcp, string ip, int port, DataFrom from)
        {
            NetworkState state;
            try
            {
                // Waits up to 5000 ms: false means TIMEOUT, and a refused or failed connect
                // surfaces as an exception from Wait, giving ERROR.
                state = tcp.ConnectAsync(ip, port).Wait(5000) ? NetworkState.CONNECTED : NetworkState.TIMEOUT;
            }
            catch (Exception)
            {
                state = NetworkState.ERROR;
            }
            if (state != NetworkState.CONNECTED)
            {
                // Release returns false when the link was closed or replaced during the connect,
                // for example by Close, so that superseded attempt raises no state.
                if (Release(tcp))
                {
                    Raise(from, state);
                }
                return;
            }
            // CONNECTED is raised before reading starts, so handlers see it before any DATA event
            // from this link.
            Raise(from, state);
            try
            {
                if (from == DataFrom.SERVER)
                {
                    ReadServer(tcp.GetStream());
                }
                else
                {
                    ReadClient(tcp.GetStream());
                }
            }
            catch (Exception)
            {
            }
            // Reading ends either at end of stream or by an exception swallowed above. Both count
            // as a lost link, reported only when this TcpClient was still the current one.
            if (Release(tcp))
            {
                Raise(from, NetworkState.LOSTCONNECTED);
            }
        }

        /// <summary>
        /// Raises one DATA event per frame until ReadFrame returns null.
        /// </summary>
        private void ReadServer(Stream stream)
        {
            NetPackage package;
            while ((package = NetPackage.ReadFrame(stream)) != null)
            {
                Raise(new NetworkManagerEventArgs(DataFrom.SERVER, DataType.DATA, NetworkState.CONNECTED, null, package));
            }
        }

        /// <summary>
        /// The device link sends one JSON object per line and blank lines are skipped. A line that
        /// fails to parse throws out of the loop and ends the link through Run; a line that reads
        /// as JSON null raises an event with a null ClientPacket.
        /// </summary>
        private void ReadClient(Stream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    ClientPacket packet = JsonConvert.DeserializeObject<ClientPacket>(line);
                    Raise(new NetworkManagerEventArgs(DataFrom.CLIENT, DataType.DATA, NetworkState.CONNECTED, packet, null));
                }
            }
        }

        // Drops tcp if it is still a live link; false when it was already closed or replaced.
        private bool Release(TcpClient tcp)
        {
            // The lock only covers the field comparison and clearing; tcp.Close runs after it is
            // released.
            lock (linkLock)
            {
                if (server == tcp)
                {
                    server = null;
                }
                else if (client == tcp)
                {
                    client = null;
                }
                else
                {
                    return false;
                }
            }
            tcp.Close();
            return true;
        }

        private void Raise(DataFrom from, NetworkState state)
        {
            Raise(new NetworkManagerEventArgs(from, DataType.STATE, state, null, null));
        }

        private void Raise(NetworkManagerEventArgs args)
        {
            // The local copy keeps an unsubscribe between the null check and the call from leaving
            // a null delegate to invoke.
            EventHandler<NetworkManagerEventArgs> handler = ReceivedEvent;
            if (handler != null)
            {
                // As in Unity, a handler's exception on a reading thread is logged, not fatal.
                try
                {
                    handler(this, args);
                }
                catch (Exception e)
                {
                    Debug.Log(e);
                }
            }
        }
    }
}
