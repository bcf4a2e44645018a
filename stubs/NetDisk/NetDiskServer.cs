// 百度网盘的替身：这里连不上百度网盘，这个小程序把一个本地文件夹当作网盘，
// 只提供本项目用到的接口：/login（登录的替身）、/api/loginStatus、/disk/home 和 /api/filemanager?opera=rename。
// 用法：mono NetDisk.exe <文件夹> <前缀，如 http://127.0.0.1:8080/>；测试也可以在进程内启动它。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetDisk
{
    public class NetDiskServer
    {
        private readonly string root;
        private readonly string prefix;
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> sessions = new HashSet<string>();

        public NetDiskServer(string root, string prefix)
        {
            this.root = Path.GetFullPath(root);
            this.prefix = prefix;
            listener.Prefixes.Add(prefix);
        }

        static void Main(string[] args)
        {
            new NetDiskServer(args[0], args[1]).Start();
            Console.WriteLine("网盘替身已启动：" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    string body = Handle(context.Request, response);
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    response.ContentType = "text/plain; charset=utf-8";
                    response.OutputStream.Write(data, 0, data.Length);
                }
            }
        }

        private string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            System.Net.Cookie bduss = request.Cookies["BDUSS"];
            bool login = bduss != null && sessions.Contains(bduss.Value);
            switch (request.Url.AbsolutePath)
            {
                // Any request to /login here opens a session and sets the BDUSS cookie at once,
                // without asking for credentials, unlike the real service's login page, which
                // requires signing in.
                case "/login":
                    string session = Guid.NewGuid().ToString("N");
                    sessions.Add(session);
                    response.AddHeader("Set-Cookie", "BDUSS=" + session + "; Path=/");
                    response.Redirect(prefix + "disk/home");
                    return "";
                case "/api/loginStatus":
                    return login ? JsonConvert.SerializeObject(new { errno = 0, login_info = new { username = Environment.UserName } }) : "{\"errno\":-6}";
                case "/disk/home":
                    return login ? string.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => "/" + f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'))) : "未登录，请先登录";
                // Every /api/filemanager request is treated as a rename here, whatever its opera
                // value, unlike the real service, where opera selects the file operation.
                case "/api/filemanager":
                    return login ? Rename(request) : "{\"errno\":-6}";
                default:
                    response.StatusCode = 404;
                    return "";
            }
        }

        /// <summary>
        /// 重命名：-9 文件不存在，-8 新文件名已存在，0 成功
        /// </summary>
        private string Rename(HttpListenerRequest request)
        {
            string form = new StreamReader(request.InputStream).ReadToEnd();
            List<object> info = new List<object>();
            bool success = true;
            foreach (JToken item in JArray.Parse(HttpUtility.ParseQueryString(form)["filelist"]))
            {
                string path = (string)item["path"];
                string source = Path.Combine(root, path.TrimStart('/'));
                string target = Path.Combine(Path.GetDirectoryName(source), (string)item["newname"]);
                int errno = !File.Exists(source) ? -9 : File.Exists(target) || Directory.Exists(target) ? -8 : 0;
                if (errno == 0)
                    File.Move(source, target);
                success &= errno == 0;
                info.Add(new { errno, path });
            }
            return JsonConvert.SerializeObject(new { errno = success ? 0 : 12, info });
        }
    }
}
