/*
 * xUnit tests for the SQLite helper, the logging, the registration and trial rules, and the net
 * disk calls, run end to end against an in-process NetDiskServer. xUnit creates a new CoreTests
 * for each test, so the constructor gives each test a fresh temporary SQLite file, and Dispose
 * stops any server the test started. The net disk tests bind a free loopback port, point
 * DalCore.NetDiskUrl at it and drive CoreInterface with a ChromiumWebBrowser whose Text holds the
 * page body after each Load.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BDBatchReName.Core;
using CefSharp.WinForms;
using NetDisk;
using Xunit;

namespace BDBatchReName.Tests
{
    public enum Kind { File, Folder }

    public class Entry
    {
        public string Name { get; set; }
        public int? Size { get; set; }
        public Kind Kind { get; set; }
    }

    /// <summary>
    /// 测试共用 SQLiteHelper.ConnectionString 与 Program.ReNameCore，都在这一个类里顺序执行
    /// </summary>
    public class CoreTests : IDisposable
    {
        private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BDBatchReName.log");
        private NetDiskServer server;

        static CoreTests()
        {
            // The log4net settings are loaded once for the class from the application's config
            // file beside the test binaries.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BDBatchReName.exe.config")));
        }

        public CoreTests()
        {
            // A new empty database for each test means RegInfo and the trial start over at that
            // test's first call.
            SQLiteHelper.ConnectionString = $"Data Source={Path.GetTempFileName()}";
        }

        public void Dispose()
        {
            server?.Stop();
        }

        private static string ReadLog()
        {
            // FileShare.ReadWrite lets the log be read while log4net still holds it open for
            // writing.
            using (StreamReader reader = new StreamReader(File.Open(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private static void SetRegInfo(string field, object value)
        {
            // Reading the end time goes through GetInfo, which creates the table and row 1;
            // without that step the UPDATE below would hit a table that does not exist yet.
            CoreInterface.GetEndTime();
            // There is no WHERE clause, so this updates row 1, the only row GetInfo creates.
            SQLiteHelper.ExecuteNonQuery($"UPDATE RegInfo SET {field} = @Value", new List<SQLiteParameter> { new SQLiteParameter("@Value", value) });
        }

        #region SQLiteHelper
        [Fact]
        public void StatementsWithParametersAndQueriesIntoEntities()
        {
            SQLiteHelper.ExecuteNonQuery("CREATE TABLE Entry (Name TEXT, Size INTEGER, Kind TEXT)", null);
            // DBNull.Value stores a SQL NULL for the second row's Size.
            foreach (object[] row in new[] { new object[] { "a", 1, "File" }, new object[] { "b", DBNull.Value, "Folder" } })
            {
                int count = SQLiteHelper.ExecuteNonQuery("INSERT INTO Entry VALUES (@Name, @Size, @Kind)", new List<SQLiteParameter>
                {
                    new SQLiteParameter("@Name", row[0]), new SQLiteParameter("@Size", row[1]), new SQLiteParameter("@Kind", row[2])
                });
                Assert.Equal(1, count);
            }

            List<Entry> list = SQLiteHelper.ExecuteList<Entry>("SELECT * FROM Entry ORDER BY Name", null, null);
            Assert.Equal(new[] { "a", "b" }, list.Select(e => e.Name));
            // The assertions require a NULL Size to map to a null int? and the Kind text to map to
            // the enum value.
            Assert.Equal(new int?[] { 1, null }, list.Select(e => e.Size));
            Assert.Equal(new[] { Kind.File, Kind.Folder }, list.Select(e => e.Kind).ToArray());
            // A query that matches no row must give null.
            Assert.Null(SQLiteHelper.ExecuteEntity<Entry>("SELECT * FROM Entry WHERE Name = 'x'", null, null));
        }

        [Fact]
        public void PagesCountRecordsAndClampThePageIndex()
        {
            SQLiteHelper.ExecuteNonQuery("CREATE TABLE Entry (Name TEXT)", null);
            SQLiteHelper.ExecuteNonQuery("INSERT INTO Entry VALUES ('a'), ('b'), ('c')", null);

            // Page 9 with 2 rows per page over 3 records gives 2 pages. The index is expected to
            // clamp to the last page, which holds only "c".
            List<Entry> page = SQLiteHelper.ExecutePage<Entry>("*", "Entry", "Name", 9, 2, out int recordCount, out int pageCount, null, null);
            Assert.Equal(3, recordCount);
            Assert.Equal(2, pageCount);
            Assert.Equal("c", page.Single().Name);
        }
        #endregion

        [Fact]
        public void LogHelperWritesToTheLogFile()
        {
            string message = "日志测试 " + Guid.NewGuid();
            LogHelper.Info(message);
            Assert.Contains(message, ReadLog());
        }

        #region 注册与试用
        [Fact]
        public void WrongOrForgedActivationCodesAreRefused()
        {
            // The machine code must stay the same across calls, or stored codes would stop
            // verifying.
            Assert.Equal(CoreInterface.GetRegCode(), CoreInterface.GetRegCode());
            // Null, empty, non-base64 and a well-formed base64 value that is not a valid signature
            // must all be refused.
            foreach (string code in new[] { null, "", "abc", Convert.ToBase64String(new byte[256]) })
                Assert.False(CoreInterface.Reg(code));
            Assert.False(CoreInterface.IsReg());

            // Writing the code straight into the row skips Reg; IsReg must still reject it because
            // it verifies the code again.
            SetRegInfo("ActivCode", Convert.ToBase64String(new byte[256]));
            Assert.False(CoreInterface.IsReg());
        }

        [Fact]
        public void TrialEndsAfterTheTrialPeriod()
        {
            DateTime endTime = CoreInterface.GetEndTime();
            // The range of 6 to 8 days brackets the 7-day trial while allowing for the time the
            // test takes.
            Assert.InRange(endTime, DateTime.Now.AddDays(6), DateTime.Now.AddDays(8));
            // A second read must give the same value because the row is inserted only once.
            Assert.Equal(endTime, CoreInterface.GetEndTime());
            Assert.False(CoreInterface.IsTimeOut());

            // An end time one minute in the past must count as timed out.
            SetRegInfo("EndTime", DateTime.Now.AddMinutes(-1).Ticks);
            Assert.True(CoreInterface.IsTimeOut());
        }

        [Fact]
        public void ClockSetBackIsRefused()
        {
            // Both calls pass because each one stores the current time, and the clock does not go
            // back between them.
            Assert.True(CoreInterface.DateTimeIsMatch());
            Assert.True(CoreInterface.DateTimeIsMatch());

            // A LastTime one hour in the future makes the current clock look set back.
            SetRegInfo("LastTime", DateTime.Now.AddHours(1).Ticks);
            Assert.False(CoreInterface.DateTimeIsMatch());
        }
        #endregion

        #region 网盘
        private string StartNetDisk(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.WriteAllText(Path.Combine(folder, file), file);

            // Port 0 lets the system pick a free port; it is released so HttpListener can bind it.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            server = new NetDiskServer(folder, $"http://127.0.0.1:{port}/");
            server.Start();
            // No trailing slash here, because DalCore appends paths such as "/api/loginStatus";
            // the server prefix above needs the slash.
            DalCore.NetDiskUrl = $"http://127.0.0.1:{port}";
            return folder;
        }

        private static string[] FilesIn(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void CheckLoginSignsInAndEndsOnTheDiskHome()
        {
            StartNetDisk("a.txt");
            ChromiumWebBrowser webBrowser = new ChromiumWebBrowser("about:blank");

            // On the first check there is no session, so the browser loads /login. The server sets
            // BDUSS in the shared cookie store and redirects, so the browser ends on /disk/home
            // listing "/a.txt".
            CoreInterface.ExecuteCheckLogin(webBrowser);
            Assert.Equal(DalCore.NetDiskUrl + "/disk/home", webBrowser.Address);
            Assert.Equal("/a.txt", webBrowser.Text);

            // The second check sends the new cookie, gets errno 0 back and logs the user name the
            // server reports.
            CoreInterface.ExecuteCheckLogin(webBrowser);
            Assert.Contains("已登录：" + Environment.UserName, ReadLog());
        }

        [Fact]
        public void RenameRenamesFilesInTheFolder()
        {
            string folder = StartNetDisk("a.txt", "b.txt");
            ChromiumWebBrowser webBrowser = new ChromiumWebBrowser("about:blank");
            CoreInterface.ExecuteCheckLogin(webBrowser);

            // Each rename reloads the home page, so Text shows the sorted list after the last
            // rename.
            CoreInterface.ExecuteReNameCommand(webBrowser, "/a.txt", "c.txt");
            CoreInterface.ExecuteReNameCommand(webBrowser, "/b.txt", "d.txt");
            Assert.Equal(new[] { "c.txt", "d.txt" }, FilesIn(folder));
            Assert.Equal("/c.txt\n/d.txt", webBrowser.Text);
        }

        [Fact]
        public void FailedRenamesLeaveTheFolderAndLogThePath()
        {
            string folder = StartNetDisk("a.txt", "b.txt");
            ChromiumWebBrowser webBrowser = new ChromiumWebBrowser("about:blank");
            CoreInterface.ExecuteCheckLogin(webBrowser);

            string missing = "/" + Guid.NewGuid() + ".txt";
            // The missing source gets errno -9, and renaming onto the existing b.txt gets -8. Both
            // give an overall errno of 12 and log the failing path.
            CoreInterface.ExecuteReNameCommand(webBrowser, missing, "c.txt");
            CoreInterface.ExecuteReNameCommand(webBrowser, "/a.txt", "b.txt");
            Assert.Equal(new[] { "a.txt", "b.txt" }, FilesIn(folder));
            Assert.Contains("重命名失败(errno:12)：" + missing, ReadLog());
            Assert.Contains("重命名失败(errno:12)：/a.txt", ReadLog());
        }
        #endregion
    }
}
