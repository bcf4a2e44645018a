/*
 * Talks to the net disk over HTTP with the browser's cookies, and keeps trial and activation state
 * in one SQLite row. ExecuteCheckLogin and ExecuteReNameCommand both go through Request, which
 * copies the cookies for NetDiskUrl into the request header and reads the errno field of the JSON
 * reply; afterwards both navigate the browser. An activation code is accepted only as an RSA
 * signature, checked with the embedded public key, over the machine code from GetRegCode. GetInfo
 * creates the RegInfo table and its row 1 on first read, while SetInfo only updates that existing
 * row.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CefSharp;
using CefSharp.WinForms;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BDBatchReName.Core
{
    /// <summary>
    /// 核心：网盘操作、注册与试用
    /// </summary>
    public class DalCore
    {
        /// <summary>
        /// 网盘地址
        /// </summary>
        public static string NetDiskUrl = ConfigurationManager.AppSettings["NetDiskUrl"];

        /// <summary>
        /// 试用天数
        /// </summary>
        private const int TrialDays = 7;

        /// <summary>
        /// 验证激活码的公钥（私钥不在程序中）
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>8khUU5KXuN6C+eoaOT9hWsDeDMKhAcwFImgwPlSRQg0rk49Bnc0mXnDMujisdtJsyEqLlVVRJKp/HpdQDVkqaG3yWSg06GLAAuiyitH8zk/oPhpehydc7axY5gjXygvRzv9AVmVVW9c788InL38gLTeNtI1xLmzluHM0Qcrr3dWnmrfK3NNOuT9FMBRgTxUfrKqn+yo7hAYrLo+JSftmpUPC3e+77DeqwYkeqp6AA4anSPLs49AfHePu07JfvCgn+THBHRuvI2/6njU+jlGKvGyDemBzKbDF67mLmbHRDj5zkFYl1VuRhLfapPvIbS6vgfarUIafuIjQ/52g5rkXlw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// 检查登录：已登录时打开网盘首页，否则打开登录页
        /// </summary>
        public void ExecuteCheckLogin(ChromiumWebBrowser webBrowser)
        {
            // A null postData makes Request send a GET, and an errno of 0 in the reply counts as
            // logged in.
            ResultInfo info = Request(NetDiskUrl + "/api/loginStatus", null);
            if (info._errno == 0)
            {
                // The null-conditional gives null when login_info is absent, so the log line then
                // carries no user name.
                LogHelper.Info("已登录：" + JObject.Parse(info.result)["login_info"]?["username"]);
                webBrowser.Load(NetDiskUrl + "/disk/home");
            }
            else
            {
                webBrowser.Load(NetDiskUrl + "/login");
            }
        }

        /// <summary>
        /// 重命名网盘文件，完成后刷新网盘首页
        /// </summary>
        public void ExecuteReNameCommand(ChromiumWebBrowser webBrowser, string filepath, string newfilename)
        {
            // For "/a.txt" renamed to "c.txt" this gives [{"path":"/a.txt","newname":"c.txt"}],
            // which is then URL-escaped as the filelist form value.
            string filelist = JsonConvert.SerializeObject(new[] { new { path = filepath, newname = newfilename } });
            ResultInfo info = Request(NetDiskUrl + "/api/filemanager?opera=rename", "filelist=" + Uri.EscapeDataString(filelist));
            // When Request caught an exception, errmsg is set and result may be empty, so no
            // parsing is tried and errFiles stays empty. Otherwise errFiles gets the path of each
            // info entry with a non-zero errno, for example errno -9 on "/x.txt" gives ["/x.txt"].
            ExecuteResultInfo executeResult = new ExecuteResultInfo
            {
                success = info._errno == 0,
                errFiles = info.errmsg != null ? new List<string>() : (JObject.Parse(info.result)["info"] ?? new JArray())
                    .Where(item => (int)item["errno"] != 0).Select(item => (string)item["path"]).ToList()
            };
            if (executeResult.success)
                LogHelper.Info($"重命名成功：{filepath} -> {newfilename}");
            else
                LogHelper.Error($"重命名失败(errno:{info._errno})：{string.Join(",", executeResult.errFiles)} {info.errmsg}");
            // The home page is reloaded after success and after failure alike.
            webBrowser.Load(NetDiskUrl + "/disk/home");
        }

        /// <summary>
        /// 带上浏览器的登录 cookies 请求网盘，postData 为 null 时 GET
        /// </summary>
        private ResultInfo Request(string url, string postData)
        {
            ResultInfo info = new ResultInfo();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Result blocks until the cookie task ends. includeHttpOnly is true, so HttpOnly
                // session cookies are sent as well.
                List<CefSharp.Cookie> cookies = Cef.GetGlobalCookieManager().VisitUrlCookiesAsync(NetDiskUrl, true).Result;
                request.Headers[HttpRequestHeader.Cookie] = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
                if (postData != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }
                // GetResponse throws on HTTP error statuses, and the catch below turns that into
                // errno -1.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    info.result = reader.ReadToEnd();
                    info.cookies = response.Headers[HttpResponseHeader.SetCookie];
                }
                // A body that is not JSON, or a reply with no errno, throws here and is also
                // reported as errno -1.
                info._errno = (int)JObject.Parse(info.result)["errno"];
            }
            catch (Exception ex)
            {
                // A non-null errmsg is what tells ExecuteReNameCommand not to parse result.
                info._errno = -1;
                info.errmsg = ex.Message;
                LogHelper.Error(url, ex);
            }
            return info;
        }

        /// <summary>
        /// 本机的机器码
        /// </summary>
        public string GetRegCode()
        {
            // The machine code is the MD5 of "MachineName|UserName" as 32 upper-case hex digits;
            // BitConverter gives "0A-1B-…" and removing the dashes gives "0A1B…". It changes if
            // the machine name or the user changes.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// 注册：激活码有效时保存
        /// </summary>
        public bool Reg(string activCode)
        {
            // Only a code that passes Verify is stored, so a rejected code leaves the saved one
            // untouched.
            if (!Verify(activCode))
                return false;
            SetInfo("ActivCode", activCode);
            return true;
        }

        public bool IsReg()
        {
            // Before any code is saved the column is DBNull, "as string" gives null, and Verify
            // then fails inside its try and returns false.
            return Verify(GetInfo()["ActivCode"] as string);
        }

        /// <summary>
        /// 试用截止时间
        /// </summary>
        public DateTime GetEndTime()
        {
            // EndTime is stored as DateTime ticks and is set once, on the first GetInfo.
            return new DateTime(Convert.ToInt64(GetInfo()["EndTime"]));
        }

        public bool IsTimeOut()
        {
            return DateTime.Now > GetEndTime();
        }

        /// <summary>
        /// 系统时间早于上次记录的时间时为 false，否则记下当前时间
        /// </summary>
        public bool DateTimeIsMatch()
        {
            // Each successful call stores the current time, so LastTime only ever moves forward.
            // With LastTime at 100 ticks and now at 90, the method returns false and leaves
            // LastTime at 100.
            long lastTime = Convert.ToInt64(GetInfo()["LastTime"]);
            long now = DateTime.Now.Ticks;
            if (now < lastTime)
                return false;
            SetInfo("LastTime", now);
            return true;
        }

        /// <summary>
        /// 激活码须是本机机器码的 RSA 签名(base64)
        /// </summary>
        private bool Verify(string activCode)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // The check runs against the UTF-8 bytes of this machine's code, so a code
                    // made for another machine fails. A null or non-base64 code throws, and the
                    // catch turns that into false.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(GetRegCode()), "SHA256", Convert.FromBase64String(activCode));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 读取注册信息，首次运行时记下运行时间与试用截止时间
        /// </summary>
        private DataRow GetInfo()
        {
            // Row Id 1 is the only row this class reads or writes.
            SQLiteHelper.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS RegInfo (Id INTEGER PRIMARY KEY, FirstTime INTEGER, EndTime INTEGER, LastTime INTEGER, ActivCode TEXT)", null);
            DateTime now = DateTime.Now;
            // INSERT OR IGNORE only adds the row on the first call; later calls leave it alone, so
            // the trial end stays fixed. A first run at 10:00 on day D gives an EndTime of 10:00
            // on day D+7.
            SQLiteHelper.ExecuteNonQuery("INSERT OR IGNORE INTO RegInfo (Id, FirstTime, EndTime, LastTime) VALUES (1, @Now, @EndTime, @Now)", new List<SQLiteParameter>
            {
                new SQLiteParameter("@Now", now.Ticks),
                new SQLiteParameter("@EndTime", now.AddDays(TrialDays).Ticks)
            });
            // Rows[0] always exists here because of the insert just above.
            return SQLiteHelper.ExecuteTable("SELECT * FROM RegInfo WHERE Id = 1", null).Rows[0];
        }

        private void SetInfo(string field, object value)
        {
            // field is put into the SQL text as is, so it must be a RegInfo column name such as
            // ActivCode or LastTime; only the value is passed as a parameter.
            SQLiteHelper.ExecuteNonQuery($"UPDATE RegInfo SET {field} = @Value WHERE Id = 1", new List<SQLiteParameter> { new SQLiteParameter("@Value", value) });
        }
    }
}
