/*
 * Drives Bunny's game connection in two modes against StandIn.Hotel.Game, which echoes each
 * message. Client mode links Bunny straight to the server; left unset, Bunny listens on Port for a
 * game client and relays between it and the server. Watch turns every raised event into one line
 * in a queue, and Next takes them one by one, so each assertion also checks the order of arrival.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Habbo;
using Xunit;

public class ConnectionTests
{
    /// <summary>Records the events that bunny raises, each as one line.</summary>
    private static BlockingCollection<string> Watch(Bunny bunny)
    {
        BlockingCollection<string> events = new BlockingCollection<string>();
        bunny.Connected += (s, e) => events.Add("Connected");
        bunny.Disconnected += (s, e) => events.Add("Disconnected: " + e.Source);
        bunny.ReceivedData += (s, e) => events.Add(e.Source + ": " + e.Data);
        return events;
    }
    /// <summary>
    /// Waits up to 10000 ms and gives "nothing" on timeout, so a missing event fails the next
    /// Assert.Equal instead of blocking the test.
    /// </summary>
    private static string Next(BlockingCollection<string> events)
    {
        string next;
        return events.TryTake(out next, 10000) ? next : "nothing";
    }
    private static Bunny ConnectDirectly(out BlockingCollection<string> events)
    {
        Bunny bunny = StandIn.LoggedIn("bob", "hunter2");
        events = Watch(bunny);
        bunny.ConnectionType = ConnectionType.Client;
        bunny.Connect();
        Assert.Equal("Connected", Next(events));
        return bunny;
    }
    /// <summary>
    /// One Read may return fewer bytes than asked, so it keeps reading until exactly length bytes
    /// have arrived.
    /// </summary>
    private static string Read(NetworkStream stream, int length)
    {
        byte[] buffer = new byte[length];
        for (int read = 0; read < length; )
            read += stream.Read(buffer, read, length - read);
        return Encoding.ASCII.GetString(buffer);
    }

    [Fact]
    public void LogoutDisconnectsAndDropsTheSession()
    {
        BlockingCollection<string> events;
        Bunny bunny = ConnectDirectly(out events);
        // Logout is expected to raise Disconnected with source User and also end the website
        // session, so the client page falls back to the login prompt.
        bunny.Logout();
        Assert.Equal("Disconnected: User", Next(events));
        Assert.False(bunny.IsLoggedIn);
        Assert.Contains("Please log in", bunny.Request(Bunny.URL_CLIENT));
        Assert.Throws<NotLoggedInException>(() => bunny.Connect());
    }

    [Fact]
    public void DirectConnectionSendsReceivesAndDisconnects()
    {
        BlockingCollection<string> events;
        Bunny bunny = ConnectDirectly(out events);
        Assert.Throws<AlreadyConnectedException>(() => bunny.Connect());
        bunny.Send("hello");
        Assert.Equal("Server: hello", Next(events));
        Assert.Throws<InvalidConnectionTypeException>(() => bunny.SendClient("hello"));
        bunny.Disconnect();
        Assert.Equal("Disconnected: User", Next(events));
        bunny.Connect();
        Assert.Equal("Connected", Next(events));
        bunny.Send("again");
        Assert.Equal("Server: again", Next(events));
        // A close from the server's side should be reported with source Server, unlike the User
        // source that Disconnect gives.
        StandIn.Hotel.Game.CloseAll();
        Assert.Equal("Disconnected: Server", Next(events));
    }

    [Fact]
    public void ProxyJoinsTheGameClientToTheServer()
    {
        Bunny bunny = StandIn.LoggedIn("bob", "hunter2");
        BlockingCollection<string> events = Watch(bunny);
        // Registered after Watch, so the event lines show data as it arrived. "up" from the client
        // is forwarded as "UP", the echoed "UP" is changed to "UP!", so the game client reads 3
        // bytes. "drop-up" never reaches the server; "drop-down" is forwarded, echoed, then
        // dropped on the way back, so the next bytes read are "inject".
        bunny.ReceivedData += (s, e) =>
        {
            if (e.Data == "up")
                e.Data = "UP";
            else if (e.Data == "UP")
                e.Data = "UP!";
            e.Forward = e.Data != (e.Source == DataSource.Client ? "drop-up" : "drop-down");
        };
        // Port 0 makes the system pick a free port, which is then released for Bunny to listen on.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        bunny.Port = ((IPEndPoint) free.LocalEndpoint).Port;
        free.Stop();
        bunny.Connect();
        using (TcpClient game = new TcpClient("127.0.0.1", bunny.Port))
        {
            NetworkStream stream = game.GetStream();
            stream.ReadTimeout = 10000;
            Assert.Equal("Connected", Next(events));
            Assert.Throws<InvalidConnectionTypeException>(() => bunny.Send("up"));
            // Port and ConnectionType are expected to be locked while a connection is open.
            Assert.Throws<AlreadyConnectedException>(() => bunny.Port = 1);
            Assert.Throws<AlreadyConnectedException>(() => bunny.ConnectionType = ConnectionType.Client);

            stream.Write(Encoding.ASCII.GetBytes("up"), 0, 2);
            Assert.Equal("Client: up", Next(events));
            Assert.Equal("Server: UP", Next(events));
            Assert.Equal("UP!", Read(stream, 3));
            stream.Write(Encoding.ASCII.GetBytes("drop-up"), 0, 7);
            Assert.Equal("Client: drop-up", Next(events));
            stream.Write(Encoding.ASCII.GetBytes("drop-down"), 0, 9);
            Assert.Equal("Client: drop-down", Next(events));
            Assert.Equal("Server: drop-down", Next(events));
            // The injected text reaches the server, whose echo comes back through the relay;
            // SendClient writes to the game client alone, so no server event follows.
            bunny.SendServer("inject");
            Assert.Equal("Server: inject", Next(events));
            Assert.Equal("inject", Read(stream, 6));
            bunny.SendClient("direct");
            Assert.Equal("direct", Read(stream, 6));
        }
        // Disposing the TcpClient closes the game client's side, expected as Disconnected: Client,
        // after which Connect must work again for a new client.
        Assert.Equal("Disconnected: Client", Next(events));
        bunny.Connect();
        using (new TcpClient("127.0.0.1", bunny.Port))
            Assert.Equal("Connected", Next(events));
        Assert.Equal("Disconnected: Client", Next(events));
    }
}
