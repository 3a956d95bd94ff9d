// A stand-in for the hotel website, for tests and tries on a machine that can't reach the real site.
// It is not the real site: it keeps a little real state (accounts, sessions, mottos, tags, groups,
// favourites, home items) and answers each page in the markup that the library reads, nothing more.
// Reach it through the http_proxy setting: HTTP requests come with an absolute URI, HTTPS ones as
// CONNECT, after which it speaks TLS with a certificate that it makes and has Mono trust at start.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class Account
    {
        public int Id, Favourite;
        public string Name, Password, Email, Motto = string.Empty;
        public List<string> Tags = new List<string>();
        public List<Item> Items = new List<Item>();
    }
    public class Group
    {
        public int Id;
        public string Name;
        public HashSet<int> Members = new HashSet<int>();
        public List<Item> Items = new List<Item>();
    }
    public class Item
    {
        public string Kind, Name;
        public int Id, Left, Top, Z;
    }
    class Session
    {
        public string Id, Captcha, PendingFavourite;
        public Account Account;
        public bool CaptchaNeeded;
        public int Editing;
    }

    public class Hotel
    {
        public readonly int Port;
        public readonly GameServer Game = new GameServer();
        /// <summary>The code that the last captcha image showed, for tests that answer it as a person would.</summary>
        public string LastCaptcha;
        private readonly List<Account> _accounts = new List<Account>();
        private readonly List<Group> _groups = new List<Group>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly X509Certificate2 _certificate = MakeCertificate();
        private readonly Random _random = new Random();
        private readonly TcpListener _listener;
        private int _nextId = 1;

        public static void Main(string[] args)
        {
            Hotel hotel = new Hotel(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("Hotel stand-in: http_proxy=http://127.0.0.1:" + hotel.Port + ", game server at localhost:" + hotel.Game.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public Hotel(int port)
        {
            Account alice = AddAccount("alice", "secret", "Hello from alice");
            Account bob = AddAccount("bob", "hunter2", "Bob's motto");
            alice.Tags.AddRange(new[] { "music", "games" });
            AddItem(alice.Items, "sticker", "star", 100, 20, 3);
            AddItem(alice.Items, "widget", "ProfileWidget", 10, 300, 1);
            AddItem(bob.Items, "sticker", "heart", 50, 60, 2);
            Group group = new Group { Id = _nextId++, Name = "Builders" };
            group.Members.Add(bob.Id);
            AddItem(group.Items, "sticker", "hammer", 5, 5, 1);
            _groups.Add(group);
            _groups.Add(new Group { Id = _nextId++, Name = "Quiet" });
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint) _listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private Account AddAccount(string name, string password, string motto)
        {
            Account account = new Account { Id = _nextId++, Name = name, Password = password, Motto = motto };
            _accounts.Add(account);
            return account;
        }
        private void AddItem(List<Item> items, string kind, string name, int top, int left, int z)
        {
            items.Add(new Item { Kind = kind, Name = name, Id = _nextId++, Top = top, Left = left, Z = z });
        }

        private static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hotel-stand-in");
            Directory.CreateDirectory(dir);
            if (!File.Exists(Path.Combine(dir, "cert.pfx")))
            {
                // Mono's trust store keeps the first certificate of a subject, so each one made gets a subject of its own.
                Run(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=www.habbo.co.uk/O=stand-in-" + DateTime.UtcNow.Ticks + " -addext subjectAltName=DNS:www.habbo.co.uk -keyout key.pem -out cert.pem");
                Run(dir, "openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            }
            Run(dir, "cert-sync", "--user cert.pem");
            return new X509Certificate2(Path.Combine(dir, "cert.pfx"), string.Empty);
        }
        private static void Run(string dir, string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(file + " failed: " + errors);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        private void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                string[] head = ReadHead(stream);
                if (head[0].StartsWith("CONNECT "))
                {
                    Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    SslStream ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(_certificate);
                    stream = ssl;
                    head = ReadHead(stream);
                }
                NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                foreach (string line in head.Skip(1))
                    headers.Add(line.Substring(0, line.IndexOf(':')), line.Substring(line.IndexOf(':') + 1).Trim());
                if (headers["Expect"] == "100-continue")
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                byte[] body = new byte[int.Parse(headers["Content-Length"] ?? "0")];
                for (int read = 0; read < body.Length; )
                    read += stream.Read(body, read, body.Length - read);
                string[] requestLine = head[0].Split(' ');
                string target = requestLine[1].StartsWith("http") ? new Uri(requestLine[1]).PathAndQuery : requestLine[1];
                string[] pathAndQuery = target.TrimStart('/').Split(new[] { '?' }, 2);
                bool post = requestLine[0] == "POST";
                NameValueCollection form = HttpUtility.ParseQueryString(post ? Encoding.ASCII.GetString(body) : pathAndQuery.Length > 1 ? pathAndQuery[1] : string.Empty);

                string status = "200 OK", type = "text/html", cookie = null;
                byte[] content;
                lock (this)
                {
                    Match sessionCookie = Regex.Match(headers["Cookie"] ?? string.Empty, @"JSESSIONID=(\w+)");
                    Session session;
                    if (!sessionCookie.Success || !_sessions.TryGetValue(sessionCookie.Groups[1].Value, out session))
                    {
                        session = new Session { Id = Guid.NewGuid().ToString("N") };
                        _sessions[session.Id] = session;
                        cookie = "JSESSIONID=" + session.Id + "; Path=/";
                    }
                    if (pathAndQuery[0] == "captcha.jpg")
                    {
                        type = "image/jpeg";
                        content = Captcha(session);
                    }
                    else
                    {
                        string page = Page(pathAndQuery[0], post, form, session, headers["X-App-Key"] == session.Id && session.Account != null, headers["Host"]);
                        if (page == null)
                        {
                            status = "404 Not Found";
                            page = "The page you asked for was not found.";
                        }
                        else if (page == "403")
                        {
                            status = "403 Forbidden";
                            page = "This action needs an AJAX call from a logged-in session.";
                        }
                        content = Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
                    }
                }
                Write(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n" + (cookie == null ? string.Empty : "Set-Cookie: " + cookie + "\r\n") + "\r\n");
                stream.Write(content, 0, content.Length);
                stream.Flush();
            }
        }
        private static string[] ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("The request ended early.");
                head.Append((char) b);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private byte[] Captcha(Session session)
        {
            const string letters = "abcdefghjkmnpqrstuvwxyz23456789";
            session.Captcha = LastCaptcha = new string(Enumerable.Range(0, 6).Select(i => letters[_random.Next(letters.Length)]).ToArray());
            using (Bitmap image = new Bitmap(200, 60))
            using (Graphics graphics = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericMonospace, 24))
            using (MemoryStream output = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(session.Captcha, font, Brushes.Black, 20, 12);
                image.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }
        /// <summary>One captcha image answers one try.</summary>
        private static bool CaptchaAnswered(Session session, string answer)
        {
            bool right = session.Captcha != null && session.Captcha == answer;
            session.Captcha = null;
            return right;
        }

        /// <summary>The body of a page; null when there is no such page, "403" when an AJAX call is refused.</summary>
        private string Page(string path, bool post, NameValueCollection form, Session session, bool ajax, string host)
        {
            Account me = session.Account;
            Match match;
            switch (path)
            {
                case "account/submit":
                    return Login(form, session);
                case "habblet/register":
                    return post ? Register(form, session) : "<form><label for=\"register-captcha\">Type the code that you see</label><img src=\"/captcha.jpg\"></form>";
                case "profile":
                    if (me == null || form["tab"] != "2")
                        return "<p>Your profile</p>";
                    return "<input type=\"text\" name=\"motto\" value=\"" + HttpUtility.HtmlEncode(me.Motto) + "\" id=\"avatarmotto\">";
                case "habblet/ajax/updatemotto":
                    if (!ajax)
                        return "403";
                    me.Motto = form["motto"];
                    return "<p>Saved</p>";
                case "client":
                    if (me == null)
                        return "<p>Please log in to enter the hotel.</p>";
                    return "<object><param name=\"src\" value=\"http://" + host + "/dcr/client.dcr\">"
                        + "<param name=\"sw1\" value=\"connection.info.host=localhost;connection.info.port=0;client.hotel.name=Rooms &amp; Co\">"
                        + "<param name=\"sw2\" value=\"connection.info.port=" + Game.Port + "\"></object>";
                case "myhabbo/tag/list":
                    Account tagged = _accounts.FirstOrDefault(a => a.Id.ToString() == form["accountId"]);
                    return "<ul>" + (tagged == null ? string.Empty : string.Concat(tagged.Tags.Select(t => "<li><a href=\"/tag/" + HttpUtility.UrlEncode(t) + "\" class=\"tag\">" + HttpUtility.HtmlEncode(t) + "</a></li>"))) + "</ul>";
                case "myhabbo/tag/add":
                case "myhabbo/tag/remove":
                    if (!ajax)
                        return "403";
                    me.Tags.Remove(form["tagName"]);
                    if (path.EndsWith("add"))
                        me.Tags.Add(form["tagName"]);
                    return "<p>Saved</p>";
                case "myhabbo/save":
                    if (!ajax || session.Editing != me.Id)
                        return "403";
                    foreach (string kind in new[] { "sticker", "widget" })
                        foreach (Match position in Regex.Matches(form[kind + "s"] ?? string.Empty, @"(\d+):(-?\d+),(-?\d+),(-?\d+)/"))
                        {
                            Item item = me.Items.FirstOrDefault(i => i.Kind == kind && i.Id.ToString() == position.Groups[1].Value);
                            if (item == null)
                                return "403";
                            item.Top = int.Parse(position.Groups[2].Value);
                            item.Left = int.Parse(position.Groups[3].Value);
                            item.Z = int.Parse(position.Groups[4].Value);
                        }
                    return "<p>Saved</p>";
            }
            if ((match = Regex.Match(path, @"^groups/actions/(\w+)$")).Success)
            {
                Group group = _groups.FirstOrDefault(g => g.Id.ToString() == form["groupId"]);
                string favourite = form["groupId"] + "/" + form["targetAccountId"];
                if (!ajax || group == null)
                    return "403";
                switch (match.Groups[1].Value)
                {
                    case "join":
                        group.Members.Add(me.Id);
                        return "<p>Joined</p>";
                    case "leave":
                        group.Members.Remove(me.Id);
                        return "<p>Left</p>";
                    case "confirm_select_favorite":
                        if (form["targetAccountId"] != me.Id.ToString())
                            return "403";
                        session.PendingFavourite = favourite;
                        return "<p>Make " + HttpUtility.HtmlEncode(group.Name) + " your favourite group?</p>";
                    case "select_favorite":
                        if (session.PendingFavourite != favourite)
                            return "403";
                        session.PendingFavourite = null;
                        me.Favourite = group.Id;
                        return "<p>Saved</p>";
                }
                return null;
            }
            if ((match = Regex.Match(path, @"^myhabbo/startSession/(\d+)$")).Success)
            {
                if (me == null || me.Id.ToString() != match.Groups[1].Value)
                    return "403";
                session.Editing = me.Id;
                return "<p>Editing</p>";
            }
            if ((match = Regex.Match(path, @"^(home|groups)/(?:(\d+)/id|([^/]+))$")).Success)
            {
                Func<int, string, bool> wanted = (id, name) => match.Groups[2].Success ? id.ToString() == match.Groups[2].Value : name.Equals(match.Groups[3].Value, StringComparison.OrdinalIgnoreCase);
                Account owner = _accounts.FirstOrDefault(a => wanted(a.Id, a.Name));
                Group group = _groups.FirstOrDefault(g => wanted(g.Id, g.Name));
                if (match.Groups[1].Value == "home")
                    return owner == null ? null : HomePage(owner);
                return group == null ? null : "<script>initView(" + group.Id + ", 1);</script><h2 class=\"page-owner\">" + HttpUtility.HtmlEncode(group.Name) + "</h2>"
                    + (me != null && group.Members.Contains(me.Id) ? "<a href=\"#\" id=\"leave-group-button\">Leave group</a>" : string.Empty) + Items(group.Items);
            }
            return null;
        }

        private string Login(NameValueCollection form, Session session)
        {
            string captcha = "<label for=\"bean_captcha\" class=\"registration-text\">Type the code that you see</label>";
            if (form["credentials.username"] == null)
                return "<form>" + (session.CaptchaNeeded ? captcha : string.Empty) + "</form>";
            Account account = _accounts.FirstOrDefault(a => a.Name.Equals(form["credentials.username"], StringComparison.OrdinalIgnoreCase));
            string error = null;
            if (session.CaptchaNeeded && !CaptchaAnswered(session, form["captcha"]))
                error = "The code that you typed was wrong.";
            else if (account == null || account.Password != form["credentials.password"])
                error = "Your username or password was wrong.";
            if (error != null)
            {
                session.CaptchaNeeded = true;
                return "<div class=\"action-error flash-message\"><div class=\"rounded\"><ul><li>" + error + "</li></ul></div></div>";
            }
            // A new login to an account ends that account's older sessions.
            foreach (Session other in _sessions.Values.Where(s => s.Account == account))
                other.Account = null;
            session.CaptchaNeeded = false;
            session.Account = account;
            return "<p>Welcome, " + HttpUtility.HtmlEncode(account.Name) + "</p>";
        }

        private string Register(NameValueCollection form, Session session)
        {
            List<string> errors = new List<string>();
            string name = form["bean.avatarName"] ?? string.Empty;
            if (name.Length == 0 || !Regex.IsMatch(name, @"^[\w.-]+$"))
                errors.Add("Please choose a name of letters and digits.");
            else if (_accounts.Any(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                errors.Add("This name is already taken.");
            if (form["password"] != form["retypedPassword"])
                errors.Add("The passwords do not match.");
            if (form["bean.email"] != form["bean.retypedEmail"])
                errors.Add("The e-mail addresses do not match.");
            if (!CaptchaAnswered(session, form["bean.captchaResponse"]))
                errors.Add("The code that you typed was wrong.");
            if (errors.Count > 0)
                return "<div class=\"register-error\"><div class=\"rounded rounded-red\">" + string.Concat(errors.Select(e => "<p>" + e + "</p>")) + "</div></div>";
            session.Account = AddAccount(name, form["password"], string.Empty);
            session.Account.Email = form["bean.email"];
            return "<p>Welcome, " + HttpUtility.HtmlEncode(name) + "</p>";
        }

        private string HomePage(Account owner)
        {
            Group favourite = _groups.FirstOrDefault(g => g.Id == owner.Favourite);
            return "<script>initView(" + owner.Id + ", 0);</script><span class=\"name-text\">" + HttpUtility.HtmlEncode(owner.Name) + "</span>"
                + (favourite == null ? string.Empty : "<p class=\"favourite-group\">" + HttpUtility.HtmlEncode(favourite.Name) + "</p>") + Items(owner.Items);
        }
        private static string Items(List<Item> items)
        {
            return string.Concat(items.Select(i => "<div class=\"movable " + i.Kind + " " + i.Name + "\" id=\"" + i.Kind + "-" + i.Id + "\" style=\"left: " + i.Left + "px; top: " + i.Top + "px; z-index: " + i.Z + "\"></div>"));
        }
    }
}
