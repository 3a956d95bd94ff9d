// A stand-in for the hotel's game server, for tests and tries: not the real server. It listens on
// loopback at the port that the stand-in's client page names, answers each message with that message
// (an echo), and closes its connections when told to, so that data and disconnects can be followed.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class GameServer
    {
        public readonly int Port;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Socket> _connections = new List<Socket>();

        public GameServer()
        {
            _listener.Start();
            Port = ((IPEndPoint) _listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }
        /// <summary>Closes every open connection from the server's side.</summary>
        public void CloseAll()
        {
            lock (_connections)
            {
                foreach (Socket connection in _connections)
                    connection.Close();
                _connections.Clear();
            }
        }
        private void Accept()
        {
            while (true)
            {
                Socket connection = _listener.AcceptSocket();
                lock (_connections)
                    _connections.Add(connection);
                new Thread(() => Echo(connection)) { IsBackground = true }.Start();
            }
        }
        private void Echo(Socket connection)
        {
            byte[] buffer = new byte[1024];
            try
            {
                int read;
                while ((read = connection.Receive(buffer)) > 0)
                    connection.Send(buffer, read, SocketFlags.None);
            }
            catch (SocketException) { }
            catch (System.ObjectDisposedException) { }
            connection.Close();
        }
    }
}
