/*
 * SoftUpdate.exe is run either as a mono process or through its Main inside the test process,
 * downloading the files of stubs/Server/www/7 served under /down/7. Its arguments are the download
 * base, the target folder with spaces written as "<jb>", a name, and a list file in the test
 * folder. Any arguments after the list go to the list's last file, StandIn.exe, which records them
 * in args.txt. The tests cover a full download, resuming a part file, pausing, cancelling, and
 * errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using SoftUpdate;
using Xunit;

/// <summary>
/// SoftUpdate.exe against the server stand-in, which serves stubs/Server/www under /down.
/// </summary>
public class SoftUpdateTests
{
    const string Down = "http://localhost:5080/down/7";
    static readonly string Www = Child.Root + "/stubs/Server/www";

    static string Target(string name)
    {
        // Each test gets a fixed temp folder whose name contains a space, so the "<jb>" spelling
        // is always exercised. Any folder left by an earlier run is removed.
        string target = Path.Combine(Path.GetTempPath(), "softupdate " + name);
        if (Directory.Exists(target))
            Directory.Delete(target, true);
        return target;
    }

    static void List(string name, params string[] files)
    {
        // The list is written into the test folder, which is where SoftUpdate looks for its list.
        File.WriteAllLines(Path.Combine(Child.Folder, name), files);
    }

    static (int, string) Update(string args)
    {
        return Child.Run(new ProcessStartInfo("mono", "SoftUpdate.exe " + args), 60);
    }

    [Fact]
    public void DownloadsTheListIntoTheTargetThenStartsItsLastFile()
    {
        string target = Target("download");
        List("download.txt", "doc/readme.txt", "empty.dat", "StandIn.exe");
        // "first second" follow the list name, and they come back in args.txt.
        var (exit, output) = Update($"{Down} {target.Replace(" ", "<jb>")} 进销存管理 download.txt first second");
        Assert.True(exit == 0, output);
        string[] args = Child.Until(() => File.Exists(target + "/args.txt") ? File.ReadAllLines(target + "/args.txt") : null);
        Assert.Equal(new[] { "first", "second" }, args);
        Assert.Equal(File.ReadAllText(Www + "/7/doc/readme.txt"), File.ReadAllText(target + "/doc/readme.txt"));
        Assert.Equal(0, new FileInfo(target + "/empty.dat").Length);
        // After the download, both the list file and the folder named after the list, which holds
        // part files, are gone.
        Assert.False(File.Exists(Child.Folder + "/download.txt"));
        Assert.False(Directory.Exists(Child.Folder + "/download"));
    }

    /// <summary>Updates from that server with the first 6 bytes of doc/readme.txt already there.</summary>
    static byte[] Resume(string down)
    {
        string target = Target("resume");
        List("resume.txt", "doc/readme.txt", "StandIn.exe");
        // A part file sits in the folder named after the list, as the file name plus ".jb",
        // without the doc/ subfolder. Its six ASCII bytes "resume" stand for the part already
        // fetched.
        Directory.CreateDirectory(Child.Folder + "/resume");
        File.WriteAllText(Child.Folder + "/resume/readme.txt.jb", "resume");
        var (exit, output) = Update($"{down} {target.Replace(" ", "<jb>")} 进销存管理 resume.txt");
        Assert.True(exit == 0, output);
        return File.ReadAllBytes(target + "/doc/readme.txt");
    }

    /// <summary>A server of the same files at localhost:5082 that ignores Range and sends each whole.</summary>
    static HttpListener Whole()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:5082/");
        listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The request path maps straight onto the www folder, and each file is sent
                    // whole with no regard for Range.
                    byte[] file = File.ReadAllBytes(Www + context.Request.Url.AbsolutePath);
                    context.Response.ContentLength64 = file.Length;
                    context.Response.OutputStream.Write(file, 0, file.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    [Fact]
    public void ResumesAPartDownloadedFile()
    {
        byte[] served = File.ReadAllBytes(Www + "/7/doc/readme.txt");
        // Only the bytes after the part already there were asked for.
        Assert.Equal(System.Text.Encoding.ASCII.GetBytes("resume").Concat(served.Skip(6)), Resume(Down));
        // A server that ignores Range sends the whole file, which replaces the part.
        using (HttpListener whole = Whole())
            Assert.Equal(served, Resume("http://localhost:5082/7"));
    }

    /// <summary>
    /// Starts SoftUpdate's Main on a list whose first file the server lacks until it is made, so
    /// the download stays at that file, retrying.
    /// </summary>
    static SoftDownload StartOnMissingFile(string target, string list)
    {
        // later.dat is missing from www until a test creates it, so each attempt gets a 404 and
        // the download keeps retrying on that file.
        List(list, "later.dat", "StandIn.exe");
        // The cast keeps the string array as one argument, Main's args, instead of spreading it
        // into separate arguments.
        Child.Start(typeof(SoftDownload).Assembly, (object)new[] { Down, target.Replace(" ", "<jb>"), "进销存管理", list });
        SoftDownload form = Child.Form<SoftDownload>();
        Child.Until(() => Child.On(form, () => Child.Field<TextBox>(form, "txt显示出错信息").Text.Contains("404")));
        return form;
    }

    [Fact]
    public void PauseStopsTheDownloadAndContinueFinishesIt()
    {
        if (Child.Elsewhere()) return;
        string target = Target("pause");
        SoftDownload form = StartOnMissingFile(target, "pause.txt");
        Button pause = Child.Field<Button>(form, "btn暂停下载");
        Child.On(form, () => { pause.PerformClick(); return pause.Text; });
        Assert.Equal("继续下载", Child.On(form, () => pause.Text));
        try
        {
            // The file becomes available while the download is paused. After 2.5 seconds it must
            // still be absent, showing that a paused download fetches nothing.
            File.WriteAllText(Www + "/7/later.dat", "later");
            System.Threading.Thread.Sleep(2500);
            Assert.False(File.Exists(target + "/later.dat"));
            Child.Post(form, pause.PerformClick);
            Child.Until(() => File.Exists(target + "/args.txt"));
            Assert.Equal("later", File.ReadAllText(target + "/later.dat"));
        }
        finally
        {
            // later.dat is removed in every case, so later runs start on a missing file again.
            File.Delete(Www + "/7/later.dat");
        }
    }

    [Fact]
    public void CancelClosesTheWindow()
    {
        if (Child.Elsewhere()) return;
        SoftDownload form = StartOnMissingFile(Target("cancel"), "cancel.txt");
        Child.Post(form, Child.Field<Button>(form, "btn取消下载").PerformClick);
        // The window counts as closed once it is either disposed or no longer listed in OpenForms.
        Child.Until(() => form.IsDisposed || !Application.OpenForms.Cast<Form>().Contains(form));
    }

    [Fact]
    public void ErrorsEndOrRetry()
    {
        if (Child.Elsewhere()) return;
        // Fewer than four arguments: Main ends at once, showing nothing.
        typeof(SoftDownload).Assembly.EntryPoint.Invoke(null, new object[] { new[] { Down, "x", "y" } });
        // A missing list file.
        Child.Start(typeof(SoftDownload).Assembly, (object)new[] { Down, Target("errors"), "y", "missing.txt" });
        Assert.Equal("软件更新目录下的文件下载清单不存在", Child.Message());
        // An unreachable server: the error line shows, and the window stays to retry.
        List("errors.txt", "StandIn.exe");
        Child.Start(typeof(SoftDownload).Assembly, (object)new[] { "http://localhost:5099/down", Target("errors"), "y", "errors.txt" });
        SoftDownload form = Child.Form<SoftDownload>();
        TextBox error = Child.Field<TextBox>(form, "txt显示出错信息");
        Child.Until(() => Child.On(form, () => error.Text) != "");
        // Both the window and the error line must still be there after 1.5 seconds, which shows
        // that an error leaves the window open to retry.
        System.Threading.Thread.Sleep(1500);
        Assert.True(form.Visible);
        Assert.NotEqual("", Child.On(form, () => error.Text));
    }
}
