/*
 * Wraps a web session with a Habbo hotel site and a TCP link to its game server. Every HTTP call
 * goes through Request or RequestImage. Both build the URL from the hotel suffix and share one
 * cookie container, so logging in with Login or Register is what lets the profile, tag, group and
 * motto calls act as that account. ParseLoader reads the host and port of the game server from the
 * logged-in client page. Connect uses them either to connect straight to the server or, in Both
 * mode, to wait on a loopback port for the game client and relay traffic between the two. Relayed
 * data passes through the ReceivedData event, where handlers may change it or stop it being
 * forwarded, and the Connected and Disconnected events report the state of the link.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;
using System.Windows.Forms;
using System.Drawing;

namespace Habbo {
    /// <summary>
    /// Holds one session at a time. Hotel and credentials are fixed while logged in, and port and
    /// connection type are fixed while connected. Logout and Disconnect reset them.
    /// </summary>
    public class Bunny {
        /// <summary>
        /// Shared by every request, so the session cookie set at login goes out with all later
        /// calls. Logout swaps in an empty container to drop it.
        /// </summary>
        private CookieContainer _cookies = new CookieContainer();
        private string _hotel = "co.uk";
        private string _username = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Location read by ParseLoader from the src parameter of the client page. It is empty
        /// until then, and empty again after Logout.
        /// </summary>
        private string _dcrs = string.Empty;
        /// <summary>
        /// Holds data given to SendServer after the game client has connected but before the server
        /// link is up. server_BeginConnect sends it and then starts a new buffer.
        /// </summary>
        private StringBuilder _serverSendBuffer = new StringBuilder();
        /// <summary>
        /// _client is the local game client accepted in Both mode and stays null in Client mode.
        /// _server is the link to the game server in either mode.
        /// </summary>
        private Socket _client, _server;
        private ConnectionType _type = ConnectionType.Both;
        /// <summary>
        /// Loader values cached by ParseLoader. It is null until first needed and is cleared by
        /// Logout.
        /// </summary>
        private Hashtable _clientValues;
        /// <summary>
        /// Loopback port that Listen binds to for the game client in Both mode.
        /// </summary>
        private int _port = 3000;
        /// <summary>
        /// _retryLogin stops ParseLoader from logging in again more than once. _clientConnected
        /// marks that the local client was accepted. _connected is set only once the server link is
        /// ready.
        /// </summary>
        private bool _retryLogin = false, _clientConnected = false, _connected = false, _loggedIn = false;
        /// <summary>
        /// Each read takes at most 1024 bytes, so one game message may arrive over several
        /// ReceivedData events, or several messages may arrive in one.
        /// </summary>
        private byte[] _clientReceiveBuffer = new byte[1024];
        private byte[] _serverReceiveBuffer = new byte[1024];

        /// <summary>
        /// Sent as the User-Agent header with every HTTP request, images included.
        /// </summary>
        public string UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-GB; rv:1.9.0.5) Gecko/2008120122 Firefox/3.0.5";

        private const string URL_HOST = "://www.habbo.";
        /// <summary>
        /// The page paths below are relative to the hotel root, and Request appends them after a
        /// slash.
        /// </summary>
        public const string URL_LOGIN = "account/submit";
        public const string URL_CLIENT = "client";
        public const string URL_CAPTCHA = "captcha.jpg";
        public const string URL_REGISTER = "habblet/register";
        public const string URL_MOTTO_SET = "habblet/ajax/updatemotto";

        public const string URL_HOME = "home";
        public const string URL_HOME_BYID = "/id";
        public const string URL_HOME_EDIT_START = "myhabbo/startSession";
        public const string URL_HOME_EDIT_SAVE = "myhabbo/save";
        public const string URL_TAG_ADD = "myhabbo/tag/add";
        public const string URL_TAG_REMOVE = "myhabbo/tag/remove";
        public const string URL_TAG_LIST = "myhabbo/tag/list";

        public const string URL_PROFILE = "profile";

        public const string URL_GROUP = "groups";
        public const string URL_GROUP_BYID = "/id";
        public const string URL_GROUP_JOIN = "groups/actions/join";
        public const string URL_GROUP_LEAVE = "groups/actions/leave";

        public const string URL_LIST_MESSAGES = "loadMessages";

        public event EventHandler Connected;
        /// <summary>
        /// Raised from socket callbacks rather than from the thread that called Connect, so UI
        /// handlers must marshal back to their own thread.
        /// </summary>
        public event ReceivedDataEventHandler ReceivedData;
        public event DisconnectedEventHandler Disconnected;

        /// <summary>
        /// Can change only while logged out. A value that does not match throws ArgumentException
        /// and keeps the old suffix.
        /// </summary>
        public string Hotel {
            get {
                return _hotel;
            }
            set {
                if (IsLoggedIn) {
                    throw new AlreadyLoggedInException();
                }
                // Accepts a bare hotel suffix. "co.uk" and "com.br" are kept whole, "com" matches
                // through the c(?=om) branch, and a two-letter code such as "fi" matches on its
                // own. The match must be followed by "/" or the end of the input; only the suffix
                // (group 1) is kept, without the "/".
                Regex pattern = new Regex(@"((co\.|com\.|c(?=om)|)(\w{2}))(/|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Match match = pattern.Match(value);
                if (match.Success) {
                    _hotel = match.Groups[1].Value;
                } else {
                    throw new ArgumentException("Invalid hotel");
                }
            }
        }
        /// <summary>
        /// Fixed while logged in. Login puts it into the form, and AccountId looks it up.
        /// </summary>
        public string Username {
            get {
                return _username;
            }
            set {
                if (IsLoggedIn) {
                    throw new AlreadyLoggedInException();
                }
                _username = value;
            }
        }
        /// <summary>
        /// Write-only and kept in memory, because ParseLoader may log in again with the same
        /// credentials.
        /// </summary>
        public string Password {
            set {
                if (IsLoggedIn) {
                    throw new AlreadyLoggedInException();
                }
                _password = value;
            }
        }
        public bool IsLoggedIn {
            get {
                return _loggedIn;
            }
        }
        public bool IsConnected {
            get {
                return _connected;
            }
        }
        
        /// <summary>
        /// The first read loads the values, which needs a login and a page request. Each read
        /// returns a shallow copy, so changes to it leave the cache alone.
        /// </summary>
        public Hashtable ClientValues {
            get {
                if (_clientValues == null) {
                    ParseLoader();
                }
                return (Hashtable) _clientValues.Clone();
            }
        }
        /// <summary>
        /// Chooses between relaying a local game client (Both) and connecting on its own (Client).
        /// It is fixed while connected.
        /// </summary>
        public ConnectionType ConnectionType {
            get {
                return _type;
            }
            set {
                if (IsConnected) {
                    throw new AlreadyConnectedException();
                }
                _type = value;
            }
        }
        /// <summary>
        /// The local listening port, fixed while connected. It is used only in Both mode.
        /// </summary>
        public int Port {
            get {
                return _port;
            }
            set {
                if (IsConnected) {
                    throw new AlreadyConnectedException();
                }
                _port = value;
            }
        }
        public string DCRLocation {
            get {
                return _dcrs;
            }
        }

        /// <summary>
        /// Reading scrapes the value attribute of the avatarmotto input on the second tab of the
        /// profile page and returns an empty string when the input is missing. The text is not
        /// HTML-decoded. Writing posts the new motto as an ajax request.
        /// </summary>
        public string Motto {
            get {
                if (!IsLoggedIn) {
                    throw new NotLoggedInException();
                }
                string text = Request(URL_PROFILE, PageType.HTTP, RequestType.GET, "tab=2");
                Regex mottoPageRegex = new Regex("value=\"(.*?)\" id=\"avatarmotto\"", RegexOptions.IgnoreCase);
                Match match = mottoPageRegex.Match(text);
                if (match.Success) {
                    return match.Groups[1].Value;
                } else {
                    return string.Empty;
                }
            }
            set {
                if (!IsLoggedIn) {
                    throw new NotLoggedInException();
                }
                Hashtable nameValue = new Hashtable();
                nameValue["motto"] = value;
                Request(URL_MOTTO_SET, PageType.HTTP, RequestType.POST, nameValue, true);
            }
        }
        /// <summary>
        /// Looks the current user up by name on each read, which costs one page request.
        /// </summary>
        public int AccountId {
            get {
                if (!IsLoggedIn) {
                    throw new NotLoggedInException();
                }
                return GetAccountId(Username);
            }
        }

        /// <summary>
        /// Each On method raises its event only when a handler is attached. Subclasses may override
        /// them.
        /// </summary>
        protected virtual void OnConnected(EventArgs e) {
            if (Connected != null) {
                Connected(this, e);
            }
        }
        protected virtual void OnDisconnected(DisconnectedEventArgs e) {
            if (Disconnected != null) {
                Disconnected(this, e);
            }
        }
        protected virtual void OnReceivedData(ReceivedDataEventArgs e) {
            if (ReceivedData != null) {
                ReceivedData(this, e);
            }
        }

        /// <summary>
        /// These overloads default to plain HTTP, GET, an empty query and no ajax headers.
        /// </summary>
        public string Request(string Page) {
            return Request(Page, PageType.HTTP);
        }
        public string Request(string Page, PageType Type) {
            return Request(Page, Type, RequestType.GET, string.Empty);
        }
        public string Request(string Page, PageType Type, RequestType Verb, string Query) {
            return Request(Page, Type, Verb, Query, false);
        }
        public string Request(string Page, PageType Type, RequestType Verb, Hashtable Query) {
            return Request(Page, Type, Verb, Query, false);
        }
        /// <summary>
        /// Each pair is URL-encoded and joined with '&amp;', so {motto: "hi there"} becomes
        /// motto=hi+there. Pairs follow the hashtable's own order. Every value must be non-null,
        /// because ToString is called on it.
        /// </summary>
        public string Request(string Page, PageType Type, RequestType Verb, Hashtable Query, bool AsAjax) {
            StringBuilder querystring = new StringBuilder();
            foreach (string key in Query.Keys) {
                if (querystring.Length > 0) {
                    querystring.Append('&');
                }
                querystring.Append(HttpUtility.UrlEncode(key));
                querystring.Append('=');
                querystring.Append(HttpUtility.UrlEncode(Query[key].ToString()));
            }
            return Request(Page, Type, Verb, querystring.ToString(), AsAjax);
        }
        /// <summary>
        /// Returns the response body as text, for error statuses too. GET puts the query after '?',
        /// and POST sends it as the form body.
        /// </summary>
        public string Request(string Page, PageType Type, RequestType Verb, string Query, bool AsAjax) {
            HttpWebRequest req;
            HttpWebResponse res;
            string output;
            
            StringBuilder url = new StringBuilder();
            url.Append(Type);
            url.Append(URL_HOST);
            url.Append(_hotel);
            url.Append('/');
            url.Append(Page);

            if (Verb == RequestType.GET && Query.Length > 0) {
                url.Append('?');
                url.Append(Query);
            }

            Stream resStream;
            StreamReader sr;

            req = (HttpWebRequest) HttpWebRequest.Create(url.ToString());
            req.CookieContainer = _cookies;
            req.Method = Verb.ToString();
            req.UserAgent = UserAgent;
            req.AllowAutoRedirect = true;
            // The ajax headers need the JSESSIONID cookie from an earlier response. With no such
            // cookie, the request goes out as a plain form request even when AsAjax is set.
            if (req.CookieContainer.GetCookies(req.RequestUri)["JSESSIONID"] != null) {
                if (AsAjax) {
                    req.Headers["X-App-Key"] = req.CookieContainer.GetCookies(req.RequestUri)["JSESSIONID"].Value;
                    req.Headers["X-Requested-With"] = "XMLHttpRequest";
                }
            }

            if (Verb == RequestType.POST) {
                req.ContentType = "application/x-www-form-urlencoded";
                // The length in characters equals the length in bytes here, because ASCII encoding
                // writes one byte per character and the encoded query is ASCII.
                req.ContentLength = Query.Length;
                resStream = req.GetRequestStream();
                resStream.Write(Encoding.ASCII.GetBytes(Query), 0, Query.Length);
                resStream.Close();
                resStream.Dispose();
            }

            // An error status raises WebException. Its response is read like a normal one, so
            // callers scrape error pages the same way.
            try {
                res = (HttpWebResponse) req.GetResponse();
            } catch (WebException ex) {
                res = (HttpWebResponse) ex.Response;
            }
            resStream = res.GetResponseStream();
            sr = new StreamReader(resStream);

            output = sr.ReadToEnd();

            sr.Close();
            sr.Dispose();
            resStream.Close();
            resStream.Dispose();
            res.Close();

            return output;
        }
        /// <summary>
        /// Fetches an image with the shared cookies, so a captcha belongs to the same session as
        /// the form. Unlike Request, an error status throws here.
        /// </summary>
        public Image RequestImage(string Page) {
            HttpWebRequest req;
            HttpWebResponse res;
            Image output;
            Stream resStream;
            
            StringBuilder url = new StringBuilder();
            url.Append(PageType.HTTP);
            url.Append(URL_HOST);
            url.Append(_hotel);
            url.Append('/');
            url.Append(Page);

            req = (HttpWebRequest)HttpWebRequest.Create(url.ToString());
            req.CookieContainer = _cookies;
            req.UserAgent = UserAgent;
            req.AllowAutoRedirect = true;
            res = (HttpWebResponse)req.GetResponse();
            resStream = res.GetResponseStream();
            // An Image reads its stream for as long as it lives, so it is given a copy that stays open.
            MemoryStream imageStream = new MemoryStream();
            resStream.CopyTo(imageStream);
            imageStream.Position = 0;
            output = Image.FromStream(imageStream);
            resStream.Close();
            resStream.Dispose();
            res.Close();
            return output;
        }
        /// <summary>
        /// Sets the credentials through the properties, so this throws if already logged in.
        /// </summary>
        public string[] Login(string Username, string Password) {
            this.Username = Username;
            this.Password = Password;
            return Login();
        }
        /// <summary>
        /// Returns null on success. On failure it returns the messages from the page's error box,
        /// which can be an empty array when the box has no list items.
        /// </summary>
        public string[] Login() {
            string responseSrc;
            Hashtable postValues = new Hashtable();
            Regex responseErrorRegex = new Regex(@"<div class=""action-error flash-message""><div class=""rounded"">(.*?)</div>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Regex responseMessagesRegex = new Regex(@"<li>(.*?)</li>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Regex responseCaptchaRegex = new Regex("<label for=\"bean_captcha\" class=\"registration-text\">(.*?)</label>", RegexOptions.IgnoreCase);
            Match responseMatch;
            ArrayList errorsList = new ArrayList();

            if (IsLoggedIn) {
                throw new AlreadyLoggedInException();
            }

            // A first empty POST shows whether the form wants a captcha. If it does, the user
            // solves it in a modal dialog before the credentials are sent.
            responseSrc = Request(URL_LOGIN, PageType.HTTPS, RequestType.POST, string.Empty);
            responseMatch = responseCaptchaRegex.Match(responseSrc);
            if (responseMatch.Success) {
                CAPTCHADialogue captchaDialogue = new CAPTCHADialogue();
                captchaDialogue.Captcha = RequestImage(URL_CAPTCHA);
                captchaDialogue.Request = responseMatch.Groups[1].Value;
                captchaDialogue.Focus();
                captchaDialogue.ShowDialog();
                postValues["captcha"] = captchaDialogue.Response;
                captchaDialogue.Dispose();
            }
            postValues["credentials.username"] = Username;
            postValues["credentials.password"] = _password;
            responseSrc = Request(URL_LOGIN, PageType.HTTPS, RequestType.POST, postValues);
            // Success is assumed whenever the error box is absent from the reply.
            responseMatch = responseErrorRegex.Match(responseSrc);
            if (responseMatch.Success) {
                _loggedIn = false;
                // Group 0 holds the matched start of the error box, and each list item in it
                // becomes one message.
                MatchCollection responseMessages = responseMessagesRegex.Matches(responseMatch.Groups[0].Value);
                foreach (Match msg in responseMessages) {
                    errorsList.Add(msg.Groups[1].Value);
                }
                return (string[]) errorsList.ToArray(typeof(string));
            } else {
                _loggedIn = true;
                return null;
            }
        }

        /// <summary>
        /// Resolves the user's id first. It then posts the confirm step and the select step, in
        /// that order, with the same parameters.
        /// </summary>
        public void MakeFavorite(int group, string user) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            Hashtable groupParameters = new Hashtable();
            groupParameters["groupId"] = group;
            groupParameters["targetAccountId"] = GetAccountId(user);
            Request("groups/actions/confirm_select_favorite", PageType.HTTP, RequestType.POST, groupParameters, true);
            Request("groups/actions/select_favorite", PageType.HTTP, RequestType.POST, groupParameters, true);
        }

        /// <summary>
        /// Returns before the link is up. IsConnected becomes true and Connected fires later, on a
        /// socket callback. Both mode waits for the game client first, while Client mode connects
        /// to the server at once.
        /// </summary>
        public void Connect() {
            if (IsConnected) {
                throw new AlreadyConnectedException();
            }
            if (ConnectionType == ConnectionType.Both) {
                Listen();
            } else {
                DoConnect();
            }
        }
        /// <summary>
        /// Fills ClientValues from the sw parameters of the client page and sets the DCR location
        /// from its src parameter. When a key appears again in a later parameter, the later value
        /// wins.
        /// </summary>
        public void ParseLoader() {
            string response;
            Regex responseJarRegex = new Regex(@"<param name=""src"" value=""(.*?)""", RegexOptions.IgnoreCase);
            Regex responseArgsRegex = new Regex(@"<param name=""sw\d+?"" value=""(.*?)"">", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Match responseMatch;
            MatchCollection argsMatches;

            Hashtable output = new Hashtable();

            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }

            response = Request(URL_CLIENT);
            argsMatches = responseArgsRegex.Matches(response);
            // No sw parameters usually means the client page was not served to a logged-in
            // session: log in once more and read the page again. _retryLogin limits this to one
            // login attempt; while it stays set, a repeat throws instead of looping.
            if (argsMatches.Count > 0) {
                foreach (Match match in argsMatches) {
                    Hashtable args = ParseLoaderArguments(match.Groups[1].Value);
                    foreach (string key in args.Keys) {
                        output[key] = args[key];
                    }
                }
                // A missing src throws after the values were read but before they are cached.
                responseMatch = responseJarRegex.Match(response);
                if (responseMatch.Success) {
                    _dcrs = responseMatch.Groups[1].Value;
                } else {
                    throw new Exception("Could not locate DCRs");
                }
            } else {
                if (_retryLogin) {
                    throw new Exception("Could not parse loader, unknown error");
                } else {
                    _retryLogin = true;
                    _loggedIn = false;
                    try {
                        TryLogin();
                        ParseLoader();
                    } finally {
                        _retryLogin = false;
                    }
                    return;
                }
            }
            // Reached only on success, so a later failure can again try one login.
            _retryLogin = false;
            _clientValues = output;
        }
        /// <summary>
        /// Only for Client mode. In Both mode callers must choose SendServer or SendClient.
        /// </summary>
        public void Send(string Data) {
            if (ConnectionType == ConnectionType.Both) {
                throw new InvalidConnectionTypeException();
            } else {
                SendServer(Data);
            }
        }
        /// <summary>
        /// Text is sent as ASCII, so characters outside it become '?'. Before the server link is
        /// ready, data is buffered if a game client has been accepted, and refused otherwise.
        /// </summary>
        public void SendServer(string Data) {
            if (!IsConnected) {
                if (_client != null) {
                    _serverSendBuffer.Append(Data);
                    return;
                } else {
                    throw new NotConnectedException();
                }
            }
            _server.Send(Encoding.ASCII.GetBytes(Data));
        }
        /// <summary>
        /// Both mode only, and only after the server link is up.
        /// </summary>
        public void SendClient(string Data) {
            if (ConnectionType != ConnectionType.Both) {
                throw new InvalidConnectionTypeException();
            }
            if (!IsConnected) {
                throw new NotConnectedException();
            }
            _client.Send(Encoding.ASCII.GetBytes(Data));
        }
        /// <summary>
        /// Does nothing when not connected. Otherwise it raises Disconnected with User as the
        /// source.
        /// </summary>
        public void Disconnect() {
            Disconnect(DisconnectionSource.User);
        }

        /// <summary>
        /// Resolving the name costs one page request before the join.
        /// </summary>
        public void JoinGroup(string GroupName) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            JoinGroup(GetGroupId(GroupName));
        }
        /// <summary>
        /// Reads the group page first. A leave button there means the account is already a member,
        /// which throws GroupAlreadyAMemberException instead of posting.
        /// </summary>
        public void JoinGroup(int Group) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            string response = Request("groups/" + Group.ToString() + "/id");
            Regex membershipTest = new Regex(@"id=""leave-group-button"">", RegexOptions.IgnoreCase);
            if (membershipTest.IsMatch(response)) {
                throw new GroupAlreadyAMemberException();
            }
            Hashtable args = new Hashtable();
            args["groupId"] = Group.ToString();
            response = Request(URL_GROUP_JOIN, PageType.HTTP, RequestType.POST, args, true);
        }
        public void LeaveGroup(string GroupName) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            LeaveGroup(GetGroupId(GroupName));
        }
        /// <summary>
        /// The same check reversed: no leave button means the account is not a member, which throws
        /// before the leave is posted.
        /// </summary>
        public void LeaveGroup(int Group) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            string response = Request("groups/" + Group.ToString() + "/id");
            Regex membershipTest = new Regex(@"id=""leave-group-button"">", RegexOptions.IgnoreCase);
            if (!membershipTest.IsMatch(response)) {
                throw new GroupNotAMemberException();
            }
            Hashtable args = new Hashtable();
            args["groupId"] = Group.ToString();
            Request(URL_GROUP_LEAVE, PageType.HTTP, RequestType.POST, args, true);
        }

        /// <summary>
        /// Returns null on success, after storing the new name and password and treating the
        /// account as logged in on the current cookie session. On failure it returns the error
        /// texts from the page.
        /// </summary>
        public string[] Register(string Username, GenderCode Gender, string Password, string Figure, string Email, DateTime DOB, bool Marketing) {
            ArrayList errorsList = new ArrayList();
            CAPTCHADialogue captchaDialogue = new CAPTCHADialogue();
            Regex captchaRequestRegex = new Regex(@"<label for=""register-captcha"">(.*?)</label>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Regex errorsRegex = new Regex(@"<div class=""register-error"">\s*?<div class=""rounded rounded-red"">(.*?)</div>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Regex errorRegex = new Regex(@"<(.*?)>(.*?)</\1>", RegexOptions.Multiline);
            Regex errorTagRegex = new Regex(@"<(.*?)>");
            Match responseMatch;
            MatchCollection errorMatches, msgMatches;
            string response;

            if (IsLoggedIn) {
                throw new AlreadyLoggedInException();
            }
            // The captcha is always asked for here. The page's label becomes the prompt when
            // found, and the dialog accepts exactly six word characters.
            response = Request(URL_REGISTER, PageType.HTTPS);
            responseMatch = captchaRequestRegex.Match(response);
            if (responseMatch.Success) {
                captchaDialogue.Request = responseMatch.Groups[1].Value;
            }
            captchaDialogue.Captcha = RequestImage(URL_CAPTCHA);
            captchaDialogue.Validator = new Regex("^\\w{6}$");
            captchaDialogue.ShowDialog();
            Hashtable requestParameters = new Hashtable();
            requestParameters["bean.figure"] = Figure;
            requestParameters["password"] = Password;
            requestParameters["bean.email"] = Email;
            requestParameters["bean.retypedEmail"] = Email;
            requestParameters["retypedPassword"] = Password;
            requestParameters["bean.avatarName"] = Username;
            requestParameters["bean.gender"] = Gender.ToString();
            requestParameters["bean.day"] = DOB.Day.ToString();
            requestParameters["bean.month"] = DOB.Month.ToString();
            requestParameters["bean.year"] = DOB.Year.ToString();
            requestParameters["bean.marketing"] = Marketing.ToString();
            requestParameters["bean.captchaResponse"] = captchaDialogue.Response;
            captchaDialogue.Dispose();
            requestParameters["bean.termsOfServiceSelection"] = "True";
            response = Request(URL_REGISTER, PageType.HTTPS, RequestType.POST, requestParameters);
            // Each register-error box yields one entry per element whose closing tag repeats its
            // opening text, so <p>Name taken</p> gives "Name taken". A box with no such element
            // gives its whole text. Any remaining tags are stripped and whitespace is trimmed.
            errorMatches = errorsRegex.Matches(response);

            if (errorMatches.Count > 0) {
                foreach (Match match in errorMatches) {
                    string rawErrors = match.Groups[1].Value;
                    msgMatches = errorRegex.Matches(rawErrors);
                    if (msgMatches.Count > 0) {
                        foreach (Match error in msgMatches) {
                            errorsList.Add(errorTagRegex.Replace(error.Groups[2].Value, string.Empty).Trim());
                        }
                    } else {
                        errorsList.Add(errorTagRegex.Replace(rawErrors, string.Empty).Trim());
                    }
                }
                return (string[]) errorsList.ToArray(typeof(string));
            } else {
                _username = Username;
                _password = Password;
                _loggedIn = true;
                return null;
            }
        }
        /// <summary>
        /// Closes any connection first, then drops the session cookies by starting a new container.
        /// </summary>
        public void Logout() {
            if (IsConnected) {
                Disconnect();
            }
            _cookies = new CookieContainer();
            _loggedIn = false;
            // The loader values and DCR location belong to this session.
            _clientValues = null;
            _dcrs = string.Empty;
        }
        /// <summary>
        /// Costs one extra page request to resolve the name to an id.
        /// </summary>
        public string[] GetTags(string Username) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            return GetTags(GetAccountId(Username));
        }
        /// <summary>
        /// Posts the account id without ajax headers and returns the text of every tag link in page
        /// order. The array is empty when none match.
        /// </summary>
        public string[] GetTags(int AccountId) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            string response;
            Hashtable reqParams = new Hashtable();
            ArrayList tags = new ArrayList();
            Regex tagRegex = new Regex(@"class=""tag""\s*>(.+?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            reqParams["accountId"] = AccountId.ToString();
            response = Request(URL_TAG_LIST, PageType.HTTP, RequestType.POST, reqParams);
            MatchCollection tagMatches = tagRegex.Matches(response);
            foreach (Match tag in tagMatches) {
                tags.Add(tag.Groups[1].Value);
            }
            return (string[]) tags.ToArray(typeof(string));
        }
        /// <summary>
        /// Tags are lowercased before posting, both when added and when removed.
        /// </summary>
        public void AddTag(string Tag) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            Hashtable reqParams = new Hashtable();
            reqParams["tagName"] = Tag.ToLower();
            Request(URL_TAG_ADD, PageType.HTTP, RequestType.POST, reqParams, true);
        }
        public void RemoveTag(string Tag) {
            if (!IsLoggedIn) {
                throw new NotLoggedInException();
            }
            Hashtable reqParams = new Hashtable();
            reqParams["tagName"] = Tag.ToLower();
            Request(URL_TAG_REMOVE, PageType.HTTP, RequestType.POST, reqParams, true);
        }
        /// <summary>
        /// Needs no login. Reads the number in the first initView( call on the user's home page, so
        /// initView(12345, gives 12345. The name goes into the path as given. A number too big for
        /// int throws OverflowException.
        /// </summary>
        public int GetAccountId(string Username) {
            string response = Request("home/" + Username);
            Regex accountIdRegex = new Regex(@"initView\((\d+),", RegexOptions.IgnoreCase);
            Match match = accountIdRegex.Match(response);
            if (match.Success) {
                return Convert.ToInt32(match.Groups[1].Value);
            } else {
                throw new UserNonExistantException();
            }
        }
        /// <summary>
        /// The reverse lookup: reads the name-text span on the home page reached by id.
        /// </summary>
        public string GetAccountById(int AccountID) {
            string response = Request("home/" + AccountID.ToString() + "/id");
            Regex nameRegex = new Regex(@"<span class=""name-text"">(.+?)</span>", RegexOptions.IgnoreCase);
            Match match = nameRegex.Match(response);
            if (match.Success) {
                return match.Groups[1].Value;
            } else {
                throw new UserNonExistantException();
            }
        }
        /// <summary>
        /// The same initView scrape as GetAccountId, done on the group's page.
        /// </summary>
        public int GetGroupId(string Name) {
            string response = Request("groups/" + Name);
            Regex groupIdRegex = new Regex(@"initView\((\d+),", RegexOptions.IgnoreCase);
            Match match = groupIdRegex.Match(response);
            if (match.Success) {
                return Convert.ToInt32(match.Groups[1].Value);
            } else {
                throw new GroupNonexistantException();
            }
        }
        /// <summary>
        /// Returns the text of the page-owner heading with surrounding whitespace removed. The
        /// heading may span lines.
        /// </summary>
        public string GetGroupById(int GroupID) {
            string response = Request("groups/" + GroupID.ToString() + "/id");
            Regex nameRegex = new Regex(@"<h2 class=""page-owner"">\s*(.+?)\s*<", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Match match = nameRegex.Match(response);
            if (match.Success) {
                return match.Groups[1].Value;
            } else {
                throw new GroupNonexistantException();
            }
        }
        /// <summary>
        /// Each Home factory first resolves whichever of id or name it lacks. That costs a page
        /// request and throws the matching nonexistence exception for an unknown name or id.
        /// </summary>
        public Home GetHabboHome(string Name) {
            return new Home(this, HomeType.HabboHome, GetAccountId(Name), Name);
        }
        public Home GetHabboHome(int AccountID) {
            return new Home(this, HomeType.HabboHome, AccountID, GetAccountById(AccountID));
        }
        public Home GetGroupHome(string Name) {
            return new Home(this, HomeType.GroupHome, GetGroupId(Name), Name);
        }
        public Home GetGroupHome(int GroupID) {
            return new Home(this, HomeType.GroupHome, GroupID, GetGroupById(GroupID));
        }

        /// <summary>
        /// When a key repeats, the later value wins, because values parsed from the rest are copied
        /// in after the first pair. Input with no '=' makes the match fail and throws.
        /// </summary>
        private Hashtable ParseLoaderArguments(string input) {
            Hashtable output = new Hashtable();
            // Splits "key=value;rest" at the first semicolon that does not end a three-letter HTML
            // entity such as "&amp;", then recurses on the rest. For example "a=1;b=x&amp;y" gives
            // a=1, then b="x&y" after decoding. Group 4 is empty or fails only at the end of the
            // input.
            Regex argumentsRegex = new Regex(@"(.*?)=(.*?)(.(?<=;)(?<!&.{3};)(.*)|$)", RegexOptions.Singleline);
            Match loaderParts = argumentsRegex.Match(input);

            if (loaderParts.Success) {
                output[HttpUtility.HtmlDecode(loaderParts.Groups[1].Value)] = HttpUtility.HtmlDecode(loaderParts.Groups[2].Value);

                if (loaderParts.Groups[4].Success && loaderParts.Groups[4].Value.Length > 0) {
                    Hashtable subargs = ParseLoaderArguments(loaderParts.Groups[4].Value);
                    foreach (string key in subargs.Keys) {
                        output[key] = subargs[key];
                    }
                }
            } else {
                throw new Exception("Unexpected error while parsing loader arguments");
            }
            return output;
        }
        /// <summary>
        /// Closes both sockets, clears them and the state flags, then raises Disconnected with the
        /// given source. Handlers therefore already see IsConnected as false.
        /// </summary>
        private void Disconnect(DisconnectionSource Source) {
            if (!IsConnected) {
                return;
            }
            // A direct connection (ConnectionType.Client) has no client socket.
            if (_client != null) {
                _client.Disconnect(false);
                _client.Close();
            }
            _server.Disconnect(false);
            _server.Close();
            _client = null;
            _server = null;
            _clientConnected = false;
            _connected = false;
            OnDisconnected(new DisconnectedEventArgs(Source));
        }
        /// <summary>
        /// Turns Login's result into an exception carrying the first message. Null or an empty
        /// array counts as success.
        /// </summary>
        private void TryLogin() {
            string[] errors = Login();
            if (errors != null) {
                foreach (string err in errors) {
                    throw new Exception(err);
                }
            }
        }
        /// <summary>
        /// Binds the loopback port and accepts a single connection asynchronously. A port already
        /// in use makes Bind throw out of Connect.
        /// </summary>
        private void Listen() {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, Port));
            listener.Listen(1);
            listener.BeginAccept(new AsyncCallback(client_BeginAccept), listener);
        }
        /// <summary>
        /// Reads host and port from ClientValues, which needs a login and may fetch the client
        /// page. It connects to the first address that DNS returns.
        /// </summary>
        private void DoConnect() {
            IPAddress host = Dns.GetHostEntry(ClientValues["connection.info.host"].ToString()).AddressList[0];
            int port = Convert.ToInt32(ClientValues["connection.info.port"]);
            IPEndPoint remoteEP = new IPEndPoint(host, port);
            _server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _server.BeginConnect(remoteEP, new AsyncCallback(server_BeginConnect), null);
        }
        /// <summary>
        /// Runs when the game client connects. It keeps the client socket, starts the server
        /// connect, then starts reading from the client. Client data that arrives before the server
        /// link is up goes into the send buffer.
        /// </summary>
        private void client_BeginAccept(IAsyncResult ir) {
            Socket listener = (Socket) ir.AsyncState;
            _client = listener.EndAccept(ir);
            // Only one game client is taken, so the port is freed for the next Connect.
            listener.Close();
            _clientConnected = true;
            DoConnect();
            _client.BeginReceive(_clientReceiveBuffer, 0, _clientReceiveBuffer.Length, SocketFlags.None, new AsyncCallback(client_BeginReceive), null);
        }
        /// <summary>
        /// In Both mode it marks the link up, sends the buffered client data, then raises
        /// Connected. In Client mode it marks the link up and raises Connected. Reading starts with
        /// _server as the state, so later callbacks can tell which socket they belong to.
        /// </summary>
        private void server_BeginConnect(IAsyncResult ir) {
            _server.EndConnect(ir);
            if (_clientConnected && ConnectionType == ConnectionType.Both) {
                _connected = true;
                SendServer(_serverSendBuffer.ToString());
                _serverSendBuffer = new StringBuilder();
                OnConnected(EventArgs.Empty);
            } else if (ConnectionType == ConnectionType.Client) {
                _connected = true;
                OnConnected(EventArgs.Empty);
            }
            SendServer(string.Empty);
            _server.BeginReceive(_serverReceiveBuffer, 0, _serverReceiveBuffer.Length, SocketFlags.None, new AsyncCallback(server_BeginReceive), _server);
        }
        /// <summary>
        /// Reads from the game client. A null client means Disconnect has run. Zero bytes means the
        /// client closed, which tears down both links with Client as the source.
        /// </summary>
        private void client_BeginReceive(IAsyncResult ir) {
            if (_client == null) {
                return;
            }
            int bytes = _client.EndReceive(ir);
            string data = Encoding.ASCII.GetString(_clientReceiveBuffer, 0, bytes);
            ReceivedDataEventArgs args = new ReceivedDataEventArgs(data, DataSource.Client);
            if (bytes == 0) {
                Disconnect(DisconnectionSource.Client);
                return;
            }
            // Handlers may edit Data or clear Forward. Forwarded data goes to the server, or into
            // the buffer if the link is not up yet, and then the next read starts.
            OnReceivedData(args);
            if (args.Forward) {
                SendServer(args.Data);
            }
            _client.BeginReceive(_clientReceiveBuffer, 0, _clientReceiveBuffer.Length, SocketFlags.None, new AsyncCallback(client_BeginReceive), null);
        }
        /// <summary>
        /// Reads from the game server. Zero bytes means the server closed, which disconnects with
        /// Server as the source.
        /// </summary>
        private void server_BeginReceive(IAsyncResult ir) {
            // A read of a socket that Disconnect closed ends here, even once a new one is open.
            if (_server != ir.AsyncState) {
                return;
            }
            int bytes = _server.EndReceive(ir);
            string data = Encoding.ASCII.GetString(_serverReceiveBuffer, 0, bytes);
            ReceivedDataEventArgs args = new ReceivedDataEventArgs(data, DataSource.Server);
            if (bytes == 0) {
                Disconnect(DisconnectionSource.Server);
                return;
            }
            // In Both mode, server data is passed to the client unless a handler clears Forward. A
            // handler can also change Data.
            OnReceivedData(args);
            if (ConnectionType == ConnectionType.Both && args.Forward) {
                SendClient(args.Data);
            }
            _server.BeginReceive(_serverReceiveBuffer, 0, _serverReceiveBuffer.Length, SocketFlags.None, new AsyncCallback(server_BeginReceive), _server);
        }
    }
}
