// Stand-in for the operators' self-care sites (MTS Internet-Helper desktop and PDA, Megafon Service-Guide HTML and
// robot XML, Beeline personal cabinet) and the counters-base download: a small HTTP server on 127.0.0.1 answering
// each test account of its data file with the account's own values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Portals
{
    /// <summary>
    /// Runs an HTTP server on a free loopback port. Each accepted connection is served on the
    /// thread pool: the header is read up to the blank line, then a body of Content-Length bytes.
    /// The request is dispatched by Host header and path to the handler for that host group, and
    /// the account XML file is reloaded on every request, so edits show without a restart. A login
    /// puts a random id in the static sessions map, which all servers share, and sends it back as
    /// the session cookie. Call Start first and pass its Uri to Route; that registers WebRequest
    /// prefixes for the named hosts once, and later calls only change the target.
    /// </summary>
    public static class PortalServer
    {
        // The hosts the app's code names, by region number (IHelper, ServiceGuide, PersonalCab).
        static readonly string[] MtsHosts = { "ihelper.mts.ru", "ihelper.nw.mts.ru", "ihelper.nnov.mts.ru", "ihelper.ug.mts.ru", "ihelper.sib.mts.ru", "ihelper.primorye.mts.ru", "ihelper.mts.by" };
        static readonly string[] MtsPdaHosts = { "ip.mts.ru", "ip.nw.mts.ru", "ip.nnov.mts.ru", "ihelper.ug.mts.ru", "ip.sib.mts.ru", "ihelper.primorye.mts.ru" };
        static readonly string[] MegafonHosts = { "moscowsg.megafon.ru", "szfsg.megafon.ru", "kavkazsg.megafon.ru", "volgasg.megafon.ru", "sg.megafonural.ru", "centersg.megafon.ru", "sibsg.megafon.ru", "dvsg.megafon.ru" };
        static readonly string[] BeelineHosts = { "uslugi.beeline.ru" };
        const string FilesHost = "files.example";
        const string Enter = "Войти";

        static readonly ConcurrentDictionary<string, string> sessions = new ConcurrentDictionary<string, string>();
        static readonly object routeLock = new object();
        static TcpListener listener;
        static Uri target;
        static bool routed;

        public static string DefaultDataFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(PortalServer).Assembly.Location), "accounts.xml"); }
        }

        /// <summary>
        /// Each server answers from its own data file; Stop stops the last one started.
        /// </summary>
        public static Uri Start(string dataFile)
        {
            var file = Path.GetFullPath(dataFile);
            var l = listener = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            new Thread(() => Accept(l, file)) { IsBackground = true }.Start();
            return new Uri("http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/");
        }

        public static void Stop()
        {
            if (listener != null)
                listener.Stop();
            listener = null;
        }

        /// <summary>
        /// Requests for the portals' hosts go to server instead, with the Host header kept.
        /// </summary>
        public static void Route(Uri server)
        {
            lock (routeLock)
            {
                target = server;
                if (routed)
                    return;
                routed = true;
                foreach (var host in MtsHosts.Concat(MtsPdaHosts).Concat(MegafonHosts).Concat(BeelineHosts).Distinct())
                    WebRequest.RegisterPrefix("https://" + host + "/", new Creator());
                WebRequest.RegisterPrefix("http://" + FilesHost + "/", new Creator());
            }
        }

        class Creator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var request = WebRequest.CreateHttp(new Uri(target, uri.PathAndQuery));
                request.Host = uri.Host;
                return request;
            }
        }

        static void Main(string[] args)
        {
            Console.WriteLine(Start(args.Length > 0 ? args[0] : DefaultDataFile));
            Thread.Sleep(Timeout.Infinite);
        }

        static void Accept(TcpListener l, string dataFile)
        {
            try
            {
                while (true)
                {
                    var client = l.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client, dataFile));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        class Reply
        {
            public int Status = 200;
            public string Type = "text/html; charset=utf-8";
            public byte[] Body;
            public string Cookie;
        }

        static void Serve(TcpClient client, string dataFile)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var head = new List<byte>();
                    while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        head.Add((byte)b);
                    }
                    var lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n");
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1).Where(x => x.Contains(':')))
                        headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    if (headers.GetValueOrDefault("Expect", "").ToLowerInvariant() == "100-continue")
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
                    stream.ReadExactly(body);
                    var request = lines[0].Split(' ');
                    var host = headers.GetValueOrDefault("Host", "").Split(':')[0].ToLowerInvariant();
                    var sid = headers.GetValueOrDefault("Cookie", "").Split(';').Select(c => c.Trim())
                        .Where(c => c.StartsWith("session=")).Select(c => c.Substring(8)).FirstOrDefault();
                    Reply reply;
                    try
                    {
                        reply = Handle(dataFile, request[0], host, request[1], Encoding.UTF8.GetString(body), sid) ?? new Reply { Status = 404, Body = Encoding.UTF8.GetBytes("Not found") };
                    }
                    catch (Exception e) // e.g. a data file being edited
                    {
                        reply = new Reply { Status = 500, Body = Encoding.UTF8.GetBytes(e.Message) };
                    }
                    var text = "HTTP/1.1 " + reply.Status + (reply.Status == 200 ? " OK" : reply.Status == 404 ? " Not Found" : " Internal Server Error") + "\r\nContent-Type: " + reply.Type +
                        "\r\nContent-Length: " + reply.Body.Length + "\r\nConnection: close\r\n" +
                        (reply.Cookie != null ? "Set-Cookie: session=" + reply.Cookie + "; path=/\r\n" : "") + "\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(text));
                    stream.Write(reply.Body);
                }
                catch (IOException) { }
            }
        }

        static Dictionary<string, string> Form(string query, string body)
        {
            var form = new Dictionary<string, string>();
            foreach (var pair in (query + "&" + body).Split('&').Where(p => p.Length > 0))
            {
                var i = pair.IndexOf('=');
                form[WebUtility.UrlDecode(i < 0 ? pair : pair.Substring(0, i))] = i < 0 ? "" : WebUtility.UrlDecode(pair.Substring(i + 1));
            }
            return form;
        }

        static Reply Handle(string dataFile, string method, string host, string url, string body, string sid)
        {
            var q = url.IndexOf('?');
            var path = q < 0 ? url : url.Substring(0, q);
            var form = Form(q < 0 ? "" : url.Substring(q + 1), body);
            var accounts = XDocument.Load(dataFile).Root.Elements("account").ToList();
            string number;
            var account = sid != null && sessions.TryGetValue(sid, out number) ? accounts.FirstOrDefault(a => (string)a.Attribute("number") == number) : null;
            var post = method == "POST";

            if (host == FilesHost && path == "/countersng.xml")
                return new Reply { Type = "text/xml; charset=utf-8", Body = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(PortalServer).Assembly.Location), "countersng.xml")) };
            if (path.StartsWith("/selfcarepda/") && MtsPdaHosts.Contains(host))
                return Mts(path.Substring("/selfcarepda".Length), post, form, accounts, account, sid, true, host);
            if (path.StartsWith("/selfcare/") && MtsHosts.Contains(host))
                return Mts(path.Substring("/selfcare".Length), post, form, accounts, account, sid, false, host);
            if (MegafonHosts.Contains(host))
                return Megafon(path, post, form, accounts, account, host);
            if (BeelineHosts.Contains(host))
                return Beeline(path, post, form, accounts, account, host);
            return null;
        }

        /// <summary>
        /// Checks a login: null when it passes, else why it fails.
        /// </summary>
        static string Refusal(XElement a, int op, string[] hosts, string host, string password)
        {
            if (a == null || (int)a.Attribute("operator") != op || hosts.ElementAtOrDefault((int)a.Attribute("region")) != host)
                return "number";
            if ((bool?)a.Attribute("blocked") == true)
                return "blocked";
            if (a.Attribute("password") == null)
                return "nopassword";
            return (string)a.Attribute("password") == password ? null : "password";
        }

        static XElement Find(List<XElement> accounts, string number)
        {
            return accounts.FirstOrDefault(a => (string)a.Attribute("number") == number);
        }

        static string Login(XElement a)
        {
            var sid = Guid.NewGuid().ToString("N");
            sessions[sid] = (string)a.Attribute("number");
            return sid;
        }

        static string Money(XElement a, string name)
        {
            return ((string)a.Attribute(name)).Replace('.', ',');
        }

        static Reply Html(string html, string cookie = null)
        {
            return new Reply { Body = Encoding.UTF8.GetBytes("<html><head><title>" + html), Cookie = cookie };
        }

        // MTS Internet-Helper: desktop under /selfcare, PDA under /selfcarepda.
        static Reply Mts(string path, bool post, Dictionary<string, string> form, List<XElement> accounts, XElement account, string sid, bool pda, string host)
        {
            var viewState = Convert.ToBase64String(Encoding.UTF8.GetBytes("logon|" + host + "|" + pda));
            Func<string, Reply> logon = error => Html("Интернет-Помощник МТС</title></head><body>\n" + (pda
                ? "<form method=\"post\" action=\"/selfcarepda/security.mvc/logon\">\n"
                : "<form method=\"post\" action=\"logon.aspx\">\n<input type=\"hidden\" name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"" + viewState + "\" />\n") +
                (error != null ? "<div class=\"b_error\">" + error + "</div>\n" : "") +
                (pda ? "<input name=\"username\" /><input name=\"password\" type=\"password\" /><input type=\"submit\" value=\"Войти\" />\n"
                     : "<input name=\"ctl00$MainContent$tbPhoneNumber\" /><input name=\"ctl00$MainContent$tbPassword\" type=\"password\" /><input type=\"submit\" name=\"ctl00$MainContent$btnEnter\" value=\"Войти\" />\n") +
                "</form></body></html>");
            var logonPath = pda ? "/security.mvc/logon" : "/logon.aspx";
            if (path == logonPath && !post)
                return logon(null);
            if (path == logonPath)
            {
                string phone, password, button;
                bool formOk = pda
                    ? form.TryGetValue("username", out phone) & form.TryGetValue("password", out password) & form.TryGetValue("", out button)
                    : form.TryGetValue("ctl00$MainContent$tbPhoneNumber", out phone) & form.TryGetValue("ctl00$MainContent$tbPassword", out password) &
                      form.TryGetValue("ctl00$MainContent$btnEnter", out button) && form.GetValueOrDefault("__VIEWSTATE") == viewState;
                if (!formOk || button != Enter)
                    return logon("Страница устарела. Войдите ещё раз.");
                var a = Find(accounts, phone);
                switch (Refusal(a, 0, pda ? MtsPdaHosts : MtsHosts, host, password))
                {
                    case "number": return logon("Номер телефона не обслуживается в этом регионе.");
                    case "blocked": return logon("Доступ к Интернет-Помощнику заблокирован. Обратитесь в салон МТС.");
                    case "nopassword": return logon("На номере телефона пароль не установлен или не действителен.");
                    case "password": return logon("Введен неверный пароль.");
                }
                return Html("Интернет-Помощник МТС</title></head><body>\n<p>Номер: " + phone + "</p>\n<p>Тарифный план: " + (string)a.Attribute("tariff") + "</p>\n" +
                    "<a href=\"" + (pda ? "/selfcarepda/account.mvc/status" : "account-status.aspx") + "\">Состояние счета</a>\n</body></html>", Login(a));
            }
            if (path == (pda ? "/security.mvc/logoff" : "/logoff.aspx"))
            {
                if (sid != null)
                    sessions.TryRemove(sid, out _);
                return logon(null);
            }
            if (path != (pda ? "/account.mvc/status" : "/account-status.aspx"))
                return null;
            if (account == null)
                return logon(null);
            return Html("Интернет-Помощник МТС</title></head><body>\n" +
                "<ul class=\"tariff\"><li>Тарифный план: <strong>" + (string)account.Attribute("tariff") + "</strong></li></ul>\n<table>\n" +
                "<tr><th>Ваш текущий баланс: <strong>" + Money(account, "balance") + " руб.</strong></th></tr>\n" +
                (account.Attribute("limit") != null ? "<tr><td>Лимит: <strong>" + Money(account, "limit") + " руб.</strong></td></tr>\n" : "") +
                "</table>\n<ul class=\"account-status\">\n" +
                string.Concat(account.Elements("counter").Select(c => "<li>" + (string)c.Attribute("name") + ": " + (string)c.Attribute("value") + " " + (string)c.Attribute("unit") +
                    (c.Attribute("expire") != null ? " до " + (string)c.Attribute("expire") : "") + "</li>\n")) +
                "</ul>\n<a href=\"" + (pda ? "/selfcarepda/security.mvc/logoff" : "logoff.aspx") + "\">Выход</a>\n</body></html>");
        }

        // Megafon Service-Guide: the robot's XML and the HTML site.
        static Reply Megafon(string path, bool post, Dictionary<string, string> form, List<XElement> accounts, XElement account, string host)
        {
            if (path == "/ROBOTS/SC_TRAY_INFO")
            {
                var a = Find(accounts, form.GetValueOrDefault("X_Username"));
                var refusal = Refusal(a, 1, MegafonHosts, host, form.GetValueOrDefault("X_Password"));
                XElement answer;
                if (refusal == null && (bool?)a.Attribute("robotLocked") == true)
                    answer = new XElement("SELFCARE", new XElement("ERROR_ID", "60020011"), new XElement("ERROR_MESSAGE", "Robot login is not allowed: the account is locked."));
                else if (refusal != null)
                    answer = new XElement("SELFCARE", new XElement("ERROR_ID", "60020010"), new XElement("ERROR_MESSAGE", "Неверный номер или пароль."));
                else
                    answer = new XElement("SELFCARE", new XElement("BALANCE", (string)a.Attribute("balance")),
                        new XElement("GET_PACKS_AND_DISCOUNTS_INFO", a.Elements("counter").Select(c => new XElement("DISCOUNT",
                            new XElement("NAME", (string)c.Attribute("name")), new XElement("VOLUME", (string)c.Attribute("value")),
                            new XElement("UNIT", (string)c.Attribute("unit")), new XElement("END_DATE", (string)c.Attribute("expire"))))));
                return new Reply { Type = "text/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(new XDocument(answer).ToString()) };
            }
            Func<string, Reply> start = error => Html("Сервис-Гид МегаФон</title></head><body>\n" + (error != null ? "<div class=\"error\">" + error + "</div>\n" : "") +
                "<form method=\"post\" action=\"php/check.php\"><input name=\"LOGIN\" /><input name=\"PASSWORD\" type=\"password\" /><input type=\"hidden\" name=\"CHANNEL\" value=\"WWW\" /></form>\n</body></html>");
            if (path == "/ps/scc/login.php" && !post)
                return start(null);
            if (path == "/ps/scc/php/check.php" && post)
            {
                var a = Find(accounts, form.GetValueOrDefault("LOGIN"));
                if (form.GetValueOrDefault("CHANNEL") != "WWW" || Refusal(a, 1, MegafonHosts, host, form.GetValueOrDefault("PASSWORD")) != null)
                    return start("Неверный номер или пароль.");
                var sid = Login(a);
                return Html("Сервис-Гид МегаФон</title></head><body>\n<form method=\"get\" action=\"/SCWWW/ACCOUNT_INFO\"><input type=\"hidden\" name=\"SESSION_ID\" value=\"" + sid + "\" /></form>\n</body></html>", sid);
            }
            if (path != "/SCWWW/ACCOUNT_INFO")
                return null;
            if (account == null)
                return start(null);
            return Html("Сервис-Гид МегаФон</title></head><body>\n<table class=\"account\">\n" +
                "<tr><td><div>Баланс:</div></td><td></td><td>" + Money(account, "balance") + " руб.</td></tr>\n" +
                (account.Attribute("limit") != null ? "<tr><td><div>Кредитный лимит:</div></td><td></td><td>" + Money(account, "limit") + " руб.</td></tr>\n" : "") +
                "</table>\n<div class=\"grid\"><div class=\"grid-header\"><div id=\"grid-header-inner-cont-DISCOUNTS\">Скидки и пакеты</div></div><div class=\"grid-body\"><table><tbody>" +
                string.Concat(account.Elements("counter").Select(c => "<tr><td colspan=\"4\">" + (string)c.Attribute("name") + "</td></tr><tr><td>" + (string)c.Attribute("name") +
                    "</td><td>" + (string)c.Attribute("unit") + "</td><td>" + (string)c.Attribute("value") + " " + (string)c.Attribute("unit") + "</td><td>" +
                    (c.Attribute("expire") != null ? "01" + ((string)c.Attribute("expire")).Substring(2) + " - " + (string)c.Attribute("expire") : "") + "</td></tr>")) +
                "</tbody></table></div></div>\n</body></html>");
        }

        // Beeline personal cabinet, in windows-1251.
        static Reply Beeline(string path, bool post, Dictionary<string, string> form, List<XElement> accounts, XElement account, string host)
        {
            Func<string, Reply> start = error => Html("Билайн. Личный кабинет</title></head><body>\n" + (error != null ? "<div class=\"error\">" + error + "</div>\n" : "") +
                "<form method=\"post\" action=\"loginPage.do\"><input name=\"userName\" /><input name=\"password\" type=\"password\" /><input type=\"hidden\" name=\"ecareAction\" value=\"login\" /></form>\n</body></html>");
            Reply reply;
            if (path == "/" && !post)
                reply = start(null);
            else if (path == "/loginPage.do" && post)
            {
                var a = Find(accounts, form.GetValueOrDefault("userName"));
                if (form.GetValueOrDefault("ecareAction") != "login" || Refusal(a, 2, BeelineHosts, host, form.GetValueOrDefault("password")) != null)
                    reply = start("Неверный логин или пароль.");
                else
                    reply = Html("Билайн. Личный кабинет</title></head><body>\n<p>Номер: " + (string)a.Attribute("number") + "</p>\n<p>Тип расчетов: " +
                        ((bool?)a.Attribute("postpaid") == true ? "постоплатный" : "предоплатный") + "</p>\n<a href=\"logout.do\">Выход</a>\n</body></html>", Login(a));
            }
            else if ((path == "/VIPLoadPrepaidCtnFinancialInfoAction.do" || path == "/navigateMenu.do") && post)
            {
                if (account == null)
                    reply = start(null);
                else if (path == "/navigateMenu.do")
                    reply = Html("Билайн. Счета и платежи</title></head><body>\n<table class=\"billing\"><tr><td class=\"name\">Текущий баланс</td>\n<td class=\"value\">" +
                        Money(account, "balance") + "</td></tr></table>\n</body></html>");
                else
                    reply = Html("Билайн. Финансовая информация</title></head><body>\n<table class=\"financial-info\">\n" +
                        "<tr><td class=\"name\">Основной баланс</td><td class=\"value\">" + Money(account, "balance") + " руб.</td><td class=\"expire\"></td></tr>\n" +
                        string.Concat(account.Elements("counter").Select(c => "<tr><td class=\"name\">" + (string)c.Attribute("name") + "</td><td class=\"value\">" +
                            (string)c.Attribute("value") + " " + (string)c.Attribute("unit") + "</td><td class=\"expire\">" + (string)c.Attribute("expire") + "</td></tr>\n")) +
                        "</table>\n</body></html>");
            }
            else
                return null;
            reply.Type = "text/html; charset=windows-1251";
            reply.Body = CodePagesEncodingProvider.Instance.GetEncoding(1251).GetBytes(Encoding.UTF8.GetString(reply.Body));
            return reply;
        }
    }
}
