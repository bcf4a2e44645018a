// CefSharp 的替身：CefSharp 的包在这里取不到，它又要 Windows 的 Chromium。
// 这里只有本项目调用的成员，命名空间、名字和签名与 CefSharp 相同；
// 它不渲染 HTML、不运行脚本：页面经一个全进程共用的 CookieContainer 取回，只显示页面的文字。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CookieManager
    {
        public Task<List<Cookie>> VisitUrlCookiesAsync(string url, bool includeHttpOnly)
        {
            List<Cookie> cookies = Cef.Cookies.GetCookies(new Uri(url)).Cast<System.Net.Cookie>()
                .Where(c => includeHttpOnly || !c.HttpOnly)
                .Select(c => new Cookie { Name = c.Name, Value = c.Value }).ToList();
            return Task.FromResult(cookies);
        }
    }

    public static class Cef
    {
        internal static readonly CookieContainer Cookies = new CookieContainer();

        public static CookieManager GetGlobalCookieManager()
        {
            return new CookieManager();
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        public string Address { get; private set; }

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            BackColor = System.Drawing.Color.White;
        }

        /// <summary>
        /// Load here fetches the page synchronously and sets Address and Text before returning,
        /// unlike CefSharp, where Load starts an asynchronous navigation in Chromium and returns at
        /// once.
        /// </summary>
        public void Load(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = Cef.Cookies;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Address = response.ResponseUri.ToString();
                    Text = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // 浏览器打不开页面时显示错误页，不抛出
                Address = url;
                Text = ex.Message;
            }
            Invalidate();
        }

        /// <summary>
        /// 显示页面的文字
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
