using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using 软件运行平台;

/// <summary>
/// telnovio.exe against the server stand-in (stubs/Server/data.json), started through its own
/// Program.Main, in the test output folder, which holds ip.dat, User.dat and SoftUpdate.exe.
/// </summary>
public class PlatformTests
{
    /// <summary>
    /// Child.Start launches this assembly, the one holding PublicFunc, so static PublicFunc values
    /// can be read straight after.
    /// </summary>
    static readonly Assembly Platform = typeof(PublicFunc).Assembly;

    static Login Start()
    {
        Child.Start(Platform);
        return Child.Form<Login>();
    }

    /// <summary>
    /// All three steps go in one posted action, so they run together on the form's thread. Nothing
    /// waits for the outcome, so callers follow with Child.Message or Child.Form.
    /// </summary>
    static void Enter(Login login, string user, string password)
    {
        Child.Post(login, () =>
        {
            Child.Field<TextBox>(login, "txtUserID").Text = user;
            Child.Field<TextBox>(login, "txtPassword").Text = password;
            Child.Field<Button>(login, "btnLogin").PerformClick();
        });
    }

    static jbMain LogIn(string user, string password)
    {
        Enter(Start(), user, password);
        return Child.Form<jbMain>();
    }

    static string Text(Form form, string field)
    {
        Control control = Child.Field<Control>(form, field);
        return Child.On(form, () => control.Text);
    }

    /// <summary>
    /// A row of -1 only clears the selection. The lambda returns true just so Child.On has a value
    /// to hand back.
    /// </summary>
    static void Select(jbMain main, int row)
    {
        ListView list = Child.Field<ListView>(main, "lvSoftware");
        Child.On(main, () =>
        {
            list.SelectedItems.Clear();
            if (row >= 0)
                list.Items[row].Selected = true;
            return true;
        });
    }

    /// <summary>
    /// Each item becomes its subitem texts joined by "|", with "*" added when it is selected. For
    /// example, the selected third price row reads "365|200.00*".
    /// </summary>
    static string[] Rows(Form form, string field)
    {
        ListView list = Child.Field<ListView>(form, field);
        return Child.On(form, () => list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)) + (i.Selected ? "*" : "")).ToArray());
    }

    /// <summary>
    /// A non-button is taken to be a LinkLabel. LinkLabel has no public way to raise a click, so
    /// its protected OnLinkClicked is invoked through reflection with a null link.
    /// </summary>
    static void Click(Form form, string field)
    {
        Control control = Child.Field<Control>(form, field);
        Child.Post(form, () =>
        {
            if (control is Button button)
                button.PerformClick();
            else
                control.GetType().GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new LinkLabelLinkClickedEventArgs(null) });
        });
    }

    /// <summary>Runs the action with a file of this folder holding other text (null: missing).</summary>
    static void With(string file, string text, Action action)
    {
        // The current text is read before the delete, so the file must already exist when With is
        // called.
        string path = Path.Combine(Child.Folder, file), kept = File.ReadAllText(path);
        File.Delete(path);
        if (text != null)
            File.WriteAllText(path, text);
        try
        {
            action();
        }
        finally
        {
            // The kept text is written back even when the action fails, so later tests see the
            // folder's own file.
            File.WriteAllText(path, kept);
        }
    }

    [Fact]
    public void AnotherPlatformVersionHandsOverToSoftUpdate()
    {
        // A platform folder of its own, and a server whose platform is version 1.0.0.1, made of
        // the stand-in program.
        string dir = Path.Combine(Path.GetTempPath(), "platform update"), www = Path.Combine(dir, "www");
        // The folder is rebuilt on every run, so no earlier download or args.txt can make the test
        // pass.
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        Directory.CreateDirectory(www + "/0");
        foreach (string file in new[] { "telnovio.exe", "SoftUpdate.exe", "User.dat" })
            File.Copy(Path.Combine(Child.Folder, file), Path.Combine(dir, file));
        File.Copy(Path.Combine(Child.Folder, "StandIn.exe"), www + "/0/telnovio.exe");
        File.WriteAllText(dir + "/ip.dat", "localhost:5081");
        File.WriteAllText(dir + "/data.json", File.ReadAllText(Child.Root + "/stubs/Server/data.json").Replace("\"1.0.0.0\"", "\"1.0.0.1\""));
        // This uses its own port, 5081, and its own data and www folders, so the shared server on
        // 5080 is left untouched.
        var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Child.Root}/stubs/Server/bin/Debug/net10.0/Server.dll\" --urls http://localhost:5081 --data data.json --www www") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Startup is awaited by reading standard output until the host prints its "Now
            // listening" line.
            Child.Until(() => server.StandardOutput.ReadLine().Contains("Now listening"));
            var (exit, output) = Child.Run(new ProcessStartInfo("mono", "telnovio.exe") { WorkingDirectory = dir }, 60);
            Assert.True(exit == 0, output);
            Child.Until(() => File.Exists(dir + "/args.txt"));
            Assert.Equal("2.0.0.0", FileVersionInfo.GetVersionInfo(dir + "/telnovio.exe").FileVersion);
            // This checks that the update leaves no list file behind in the platform folder.
            Assert.False(File.Exists(dir + "/SoftDown0.txt"));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public void AgentAndSeriesComeFromUserDat()
    {
        if (Child.Elsewhere()) return;
        // Passing null deletes User.dat for the duration of the action. A first line that is empty
        // gives a different message from a missing file.
        With("User.dat", null, () =>
        {
            Child.Start(Platform);
            Assert.Equal("软件安装目录下的客服ID文件User.dat不存在，请联系客服获取", Child.Message());
        });
        With("User.dat", "\r\n01\r\n", () =>
        {
            Child.Start(Platform);
            Assert.Equal("请检测软件安装目录下客服ID文件User.dat第一行是否有内容", Child.Message());
        });
        // With only the agent line in User.dat, the series falls back to "01".
        With("User.dat", "A001\r\n", () =>
        {
            Start();
            Assert.Equal("A001", PublicFunc.AgentUserID);
            Assert.Equal("01", PublicFunc.SeriesID);
        });
    }

    [Fact]
    public void MachineIDIsFetchedOnceAndKept()
    {
        if (Child.Elsewhere()) return;
        // DeleteValue with false does not throw when the value is already missing. Clearing it
        // makes Start fetch a new ID through GetAUID, whose reply is the agent ID, a dash, a
        // timestamp and a counter, so it begins with "A001-".
        Registry.CurrentUser.CreateSubKey("Software\\telnovio").DeleteValue("AUID", false);
        Login login = Start();
        string auid = (string)Registry.CurrentUser.OpenSubKey("Software\\telnovio").GetValue("AUID");
        Assert.StartsWith("A001-", auid);
        Assert.Equal(auid, PublicFunc.AUID);
        Child.Post(login, login.Close);
        Child.Until(() => login.IsDisposed);
        // The server's counter grows on every GetAUID, so a fresh fetch would give a different ID.
        // Getting the same ID back therefore shows that the second start reused the registry
        // value.
        PublicFunc.AUID = "";
        Start();
        Assert.Equal(auid, PublicFunc.AUID);
    }

    [Fact]
    public void AgentDetailsMakeTheBannerAndTitle()
    {
        if (Child.Elsewhere()) return;
        jbMain main = LogIn("li", "654321");
        Assert.Equal("金宝软件  客服QQ:800012345  手机:13800001111", Text(main, "txtAgentMsgMemo"));
        Assert.Equal("金宝软件运行平台", Child.On(main, () => main.Text));
        Assert.Equal("<a href=\"tencent://message/?uin=800012345\">QQ在线</a>\r\n", PublicFunc.qqOnline);
    }

    [Fact]
    public void LoginOpensTheProgramListMemoAndMessageCount()
    {
        if (Child.Elsewhere()) return;
        Login login = Start();
        // For a wrong password the server throws a Refusal and replies "10" plus its message,
        // which the platform shows as this message.
        Enter(login, "zhang", "wrong");
        Assert.Equal("用户名或密码错误", Child.Message());
        Enter(login, "zhang", "123456");
        jbMain main = Child.Form<jbMain>();
        // Both programs of series 01 are listed as "未授权". Only the name and the status columns
        // show, not the software ID.
        Assert.Equal(new[] { "记账助手|未授权", "进销存管理|未授权" }, Rows(main, "lvSoftware"));
        Assert.Equal("请在左边选择要运行的软件。\r\n未授权的软件可先购买。", Text(main, "txtMemo"));
        // Only the form of the text is checked, because the unread count depends on whether
        // another test has already read the messages.
        Assert.Matches(new Regex(@"^消息\(\d+\)$"), Text(main, "llabMessage"));
        Assert.Equal("zhang", PublicFunc.UserID);
        Assert.NotEqual("", PublicFunc.LoginSerial);
        // The main window is closed and disposed before the next LogIn, so only one platform
        // window is open at a time.
        Child.Post(main, main.Close);
        Child.Until(() => main.IsDisposed);
        // A series without programs: an empty list.
        With("User.dat", "A001\r\n02", () => Assert.Empty(Rows(LogIn("li", "654321"), "lvSoftware")));
    }

    [Fact]
    public void SelectingAProgramShowsItsLicenceAndPrices()
    {
        if (Child.Elsewhere()) return;
        jbMain main = LogIn("li", "654321");
        // The panels are fetched once up front, so their visibility can be compared after each
        // selection.
        Panel buy = Child.Field<Panel>(main, "palBuySoft"), memo = Child.Field<Panel>(main, "palMemo");
        Select(main, 1);
        Assert.Equal("未授权", Text(main, "txtAccredit"));
        // The price rows come from the selected program's Prices in the server data, and the last
        // row arrives already selected.
        Assert.Equal(new[] { "90|60.00", "180|110.00", "365|200.00*" }, Rows(main, "lvSoftPrice"));
        Select(main, 0);
        Assert.Equal(new[] { "30|10.00", "365|100.00*" }, Rows(main, "lvSoftPrice"));
        Assert.True(Child.On(main, () => buy.Visible && !memo.Visible));
        Select(main, -1);
        Assert.True(Child.On(main, () => !buy.Visible && memo.Visible));
    }

    [Fact]
    public void RunDownloadsAProgramOnceThenStartsIt()
    {
        if (Child.Elsewhere()) return;
        // The program is downloaded into a folder named after its software ID, 1, under the test
        // folder. That folder is deleted first, so the first run has to download.
        string dir = Path.Combine(Child.Folder, "1");
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        jbMain main = LogIn("zhang", "123456");
        Select(main, 0);
        Click(main, "btnRun");
        string[] args = Child.Until(() => File.Exists(dir + "/args.txt") ? File.ReadAllLines(dir + "/args.txt") : null);
        // The started program receives the user, the version, the login serial, the machine ID,
        // the program's own web service address on port 5080, and its name.
        Assert.Equal(new[] { "zhang", "2.0.0.0", PublicFunc.LoginSerial, PublicFunc.AUID, "http://localhost:5080/jbWebServices/1/Service.asmx", "记账助手" }, args);
        // A second run starts the program as it is: a download would drop the bytes added here.
        File.Delete(dir + "/args.txt");
        // Sixteen zero bytes are appended to the file. A fresh download would bring back the
        // served length, so an unchanged length after the second run proves there was no download.
        using (var exe = new FileStream(dir + "/StandIn.exe", FileMode.Append))
            exe.Write(new byte[16], 0, 16);
        long length = new FileInfo(dir + "/StandIn.exe").Length;
        Click(main, "btnRun");
        Child.Until(() => File.Exists(dir + "/args.txt"));
        Assert.Equal(length, new FileInfo(dir + "/StandIn.exe").Length);
    }

    [Fact]
    public void BuyingShowsTheTradeNumberAndPaymentAddress()
    {
        if (Child.Elsewhere()) return;
        jbMain main = LogIn("li", "654321");
        Select(main, 0);
        Click(main, "llabBuySoft");
        BuySoft buy = Child.Form<BuySoft>();
        string tradeNo = Text(buy, "txtTradeNo");
        // The server's trade number is a 14-digit yyyyMMddHHmmss timestamp followed by a 4-digit
        // order count, for example the timestamp then 0001, which makes 18 digits.
        Assert.Matches(new Regex(@"^\d{18}$"), tradeNo);
        Assert.Equal(PublicFunc.PayUrl + tradeNo, Text(buy, "txtPayUrl"));
    }

    /// <summary>
    /// The old password, the new password and the OK click go in one posted action on the dialog.
    /// The outcome is read afterwards with Child.Message.
    /// </summary>
    static void ChangePassword(jbMain main, string old, string password)
    {
        Click(main, "btnChangePassword");
        ChangePassword dialog = Child.Form<ChangePassword>();
        Child.Post(dialog, () =>
        {
            Child.Field<TextBox>(dialog, "txtOldPassword").Text = old;
            Child.Field<TextBox>(dialog, "txtNewPassword").Text = password;
            Child.Field<Button>(dialog, "btnOK").PerformClick();
        });
    }

    [Fact]
    public void ChangePasswordNeedsTheOldOneAndHolds()
    {
        if (Child.Elsewhere()) return;
        jbMain main = LogIn("li", "654321");
        ChangePassword(main, "wrong", "abc");
        Assert.Equal("原密码错误", Child.Message());
        ChangePassword(main, "654321", "abc");
        Assert.Equal("密码修改成功", Child.Message());
        // The next login needs the new password.
        Assert.StartsWith("10", RequestReturn.SocketCommand("UserLogin", PublicFunc.CreateArgs("A001", "01", "li", "654321", PublicFunc.AUID)));
        // This sends UserLogin straight through RequestReturn.SocketCommand, bypassing the forms.
        // "10" is the server's refusal prefix and "11" its success prefix.
        Assert.StartsWith("11", RequestReturn.SocketCommand("UserLogin", PublicFunc.CreateArgs("A001", "01", "li", "abc", PublicFunc.AUID)));
        // The server keeps changed passwords for as long as it runs, and other tests log in as
        // li/654321, so the old password is set back.
        ChangePassword(main, "abc", "654321");
        Assert.Equal("密码修改成功", Child.Message());
    }

    [Fact]
    public void ProgramDescriptionShowsInSoftMemo()
    {
        if (Child.Elsewhere()) return;
        jbMain main = LogIn("li", "654321");
        Select(main, 1);
        Click(main, "llabSoftMemo");
        SoftMemo memo = Child.Form<SoftMemo>();
        Assert.Equal("软件说明", Child.On(memo, () => memo.Text));
        Assert.Equal("进销存管理：采购、销售与库存。", Text(memo, "txtContent"));
    }

    [Fact]
    public void MessagesListOpenAndAreCountedAsRead()
    {
        if (Child.Elsewhere()) return;
        jbMain main = LogIn("zhang", "123456");
        // zhang starts with two unread messages in the server data. Only this test reads them.
        Assert.Equal("消息(2)", Text(main, "llabMessage"));
        Click(main, "llabMessage");
        SystemMsg list = Child.Form<SystemMsg>();
        Assert.Equal(new[] { "欢迎使用|2026-12-01", "新版本|2026-12-10" }, Rows(list, "lvMessage"));
        ListView view = Child.Field<ListView>(list, "lvMessage");
        Child.Post(list, () =>
        {
            view.Items[0].Selected = true;
            // ListView has no public way to raise a double-click, so the protected OnDoubleClick
            // is invoked once the first row is selected.
            view.GetType().GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { EventArgs.Empty });
        });
        ShowMessage message = Child.Until(() => Application.OpenForms.OfType<ShowMessage>().FirstOrDefault(f => f.Visible && f.GetType() == typeof(ShowMessage)));
        Assert.Equal("欢迎使用", Child.On(message, () => message.Text));
        Assert.Equal("欢迎使用软件运行平台。\r\n如有问题请联系客服。", Text(message, "txtContent"));
        // On the server, GetMessageList marks every message as read, so asking for the count again
        // now gives 0.
        Child.On(main, () => main.GetType().GetMethod("GetNewMessageCount", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null));
        Assert.Equal("消息(0)", Text(main, "llabMessage"));
        // The timer asks on a worker thread; the count is still written on the UI thread.
        LinkLabel label = Child.Field<LinkLabel>(main, "llabMessage");
        // The label is emptied first, so the tick's write of "消息(0)" is guaranteed to raise
        // TextChanged. A writer value of 0 means nothing has been written yet.
        int ui = Child.On(main, () => { label.Text = ""; return Thread.CurrentThread.ManagedThreadId; }), writer = 0;
        label.TextChanged += delegate { writer = Thread.CurrentThread.ManagedThreadId; };
        // The private timer handler is called directly with a null sender instead of waiting for
        // the timer to fire.
        Child.On(main, () => main.GetType().GetMethod("tmrMessage_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, new object[] { null, EventArgs.Empty }));
        Child.Until(() => writer != 0);
        Assert.Equal(ui, writer);
        Assert.Equal("消息(0)", Text(main, "llabMessage"));
    }

    [Fact]
    public void ServerErrorsShowTheirMessageAndStopStartUp()
    {
        if (Child.Elsewhere()) return;
        // Nothing listens on port 5099, so the very first remote call fails.
        With("ip.dat", "localhost:5099", () =>
        {
            Child.Start(Platform);
            Assert.StartsWith("远程访问失败：", Child.Message());
        });
        With("User.dat", "A999\r\n01", () =>
        {
            // The unknown agent A999 makes the server refuse with "客服ID不存在". The AUID value is set
            // beforehand and deleted at the end.
            Registry.CurrentUser.CreateSubKey("Software\\telnovio").SetValue("AUID", "A999-1");
            Child.Start(Platform);
            Assert.Equal("客服ID不存在：A999", Child.Message());
            // The test waits a second and then requires that no Login form has opened, which shows
            // startup stopped after the error.
            Thread.Sleep(1000);
            Assert.Empty(Application.OpenForms.OfType<Login>());
            Registry.CurrentUser.CreateSubKey("Software\\telnovio").DeleteValue("AUID");
        });
    }
}
