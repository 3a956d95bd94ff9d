/*
 * Declares the shared enums and the two event-handler delegate signatures used across the Habbo
 * namespace; each delegate takes the raising object as sender plus its own event-arguments type.
 */
using System.Net.Sockets;

namespace Habbo
{
    public enum ConnectionType
    {
        Client, Both
    }
    public enum DataSource
    {
        Server, Client
    }
    public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);
    public enum DisconnectionSource
    {
        User, Server, Client
    }
    public enum GenderCode
    {
        M, F
    }
    public delegate void ReceivedDataEventHandler(object sender, ReceivedDataEventArgs e);
    public enum RequestType
    {
        GET, POST
    }
    public enum PageType
    {
        HTTP, HTTPS
    }
}
