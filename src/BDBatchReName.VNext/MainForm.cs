/*
 * Builds the main window, with the browser filling the left side and a 320-pixel panel on the
 * right holding the machine code, activation entry and a multi-line rename box. A login check runs
 * when the form is first shown and again on each button press. The title shows either the
 * registered state or the trial end, and it is refreshed after each registration attempt. Batch
 * rename is refused when the copy is unregistered and the trial has ended; otherwise each
 * "path|newname" line is sent as its own rename request.
 */
using System;
using System.Windows.Forms;
using BDBatchReName.Core;
using CefSharp.WinForms;

namespace BDBatchReName
{
    public class MainForm : Form
    {
        /// <summary>
        /// NetDiskUrl is read when the form is built, so a later change only affects the pages that
        /// ExecuteCheckLogin loads.
        /// </summary>
        private readonly ChromiumWebBrowser webBrowser = new ChromiumWebBrowser(DalCore.NetDiskUrl + "/disk/home") { Dock = DockStyle.Fill };
        private readonly TextBox txtCommand = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox txtRegCode = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
        private readonly TextBox txtActivCode = new TextBox { Dock = DockStyle.Top };

        public MainForm()
        {
            Width = 1000;
            Height = 650;
            Button btnCheckLogin = new Button { Text = "检查登录", Dock = DockStyle.Top };
            Button btnReg = new Button { Text = "注册", Dock = DockStyle.Top };
            Button btnReName = new Button { Text = "批量重命名", Dock = DockStyle.Bottom };
            btnCheckLogin.Click += (s, e) => CoreInterface.ExecuteCheckLogin(webBrowser);
            btnReg.Click += BtnReg_Click;
            btnReName.Click += BtnReName_Click;
            // On first show the browser is sent to the login page or the disk home, depending on
            // the login status.
            Shown += (s, e) => CoreInterface.ExecuteCheckLogin(webBrowser);

            // The box is read-only and only shows the code, so the user can copy it.
            txtRegCode.Text = CoreInterface.GetRegCode();
            // Dock 按添加的倒序排列：后添加的在上
            Panel panel = new Panel { Dock = DockStyle.Right, Width = 320 };
            // txtCommand is the only Fill control and comes first, so it takes the space left
            // after every Top and Bottom control is placed.
            panel.Controls.AddRange(new Control[]
            {
                txtCommand, btnReName,
                new Label { Text = "重命名（每行：网盘路径|新文件名）", Dock = DockStyle.Top },
                btnReg, txtActivCode,
                new Label { Text = "激活码", Dock = DockStyle.Top },
                txtRegCode,
                new Label { Text = "机器码", Dock = DockStyle.Top },
                btnCheckLogin
            });
            Controls.Add(webBrowser);
            Controls.Add(panel);
            ShowTitle();
        }

        private void ShowTitle()
        {
            Text = "百度网盘批量重命名 - " + (CoreInterface.IsReg() ? "已注册" : "试用截止：" + CoreInterface.GetEndTime().ToString("yyyy-MM-dd HH:mm"));
        }

        private void BtnReg_Click(object sender, EventArgs e)
        {
            if (CoreInterface.Reg(txtActivCode.Text.Trim()))
                MessageBox.Show("注册成功！", "提示");
            else
                MessageBox.Show("激活码无效，注册失败！", "提示");
            ShowTitle();
        }

        private void BtnReName_Click(object sender, EventArgs e)
        {
            // Registered users skip the trial check; unregistered users pass only while the trial
            // end is still ahead.
            if (!CoreInterface.IsReg() && CoreInterface.IsTimeOut())
            {
                MessageBox.Show("试用期已结束，请注册后使用！", "提示");
                return;
            }
            if (string.IsNullOrWhiteSpace(txtCommand.Text))
            {
                MessageBox.Show("请输入重命名内容，每行：网盘路径|新文件名", "提示");
                return;
            }
            foreach (string line in txtCommand.Lines)
            {
                // Only lines with exactly one '|' are sent; blank lines and lines with none or
                // several are skipped without a message. "/a.txt | c.txt" gives path "/a.txt" and
                // name "c.txt". Each call reloads the home page.
                string[] parts = line.Split('|');
                if (parts.Length == 2)
                    CoreInterface.ExecuteReNameCommand(webBrowser, parts[0].Trim(), parts[1].Trim());
            }
        }
    }
}
