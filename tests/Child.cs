using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a test again in "mono Tests.exe", so that Application.StartupPath is this folder, which
/// holds the programs as their users' folders do; and drives their forms from the test thread.
/// </summary>
public static class Child
{
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    /// <summary>The project's checkout, four folders up from tests/bin/Debug/net48.</summary>
    public static readonly string Root = Path.GetFullPath(Folder + "/../../../..");

    /// <summary>
    /// In the test runner: runs the calling test in a child process and returns true. In that
    /// child: returns false, and the test goes on.
    /// </summary>
    public static bool Elsewhere([CallerMemberName] string test = "")
    {
        if (Environment.GetEnvironmentVariable("TESTS_CHILD") == "1")
            return false;
        var start = new ProcessStartInfo("mono", $"Tests.exe {new StackFrame(1).GetMethod().DeclaringType.Name} {test}");
        start.EnvironmentVariables["TESTS_CHILD"] = "1";
        var (exit, output) = Run(start, 120);
        Assert.True(exit == 0, output);
        return true;
    }

    public static int Main(string[] args)
    {
        try
        {
            Type type = typeof(Child).Assembly.GetTypes().First(t => t.Name == args[0]);
            type.GetMethod(args[1]).Invoke(Activator.CreateInstance(type), null);
            Environment.Exit(0);
        }
        catch (TargetInvocationException e)
        {
            Console.WriteLine(e.InnerException);
        }
        Environment.Exit(1);
        return 1;
    }

    /// <summary>Runs a program in this folder with MONO_IOMAP=all; returns its exit code and output.</summary>
    public static (int, string) Run(ProcessStartInfo start, int seconds)
    {
        start.WorkingDirectory = start.WorkingDirectory == "" ? Folder : start.WorkingDirectory;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.UseShellExecute = false;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using (Process p = Process.Start(start))
        {
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(seconds * 1000))
            {
                p.Kill();
                return (-1, "timed out\n" + output.Result + error.Result);
            }
            return (p.ExitCode, output.Result + error.Result);
        }
    }

    /// <summary>Runs a program's Main on a UI thread of its own.</summary>
    public static void Start(Assembly program, params object[] args)
    {
        var thread = new Thread(() => program.EntryPoint.Invoke(null, args)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static T Until<T>(Func<T> found, int seconds = 30)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
        {
            try
            {
                T value = found();
                if (value != null && !value.Equals(false))
                    return value;
            }
            catch (InvalidOperationException)
            {
                // The list of open forms changed while it was read.
            }
        }
        throw new TimeoutException("waited in vain");
    }

    /// <summary>The open form of that type, once it shows.</summary>
    public static T Form<T>() where T : Form
    {
        T form = Until(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
        Kept(form);
        // Returns once its Load has run; Mono's Form marks that in IsLoaded.
        PropertyInfo loaded = typeof(Form).GetProperty("IsLoaded", BindingFlags.Instance | BindingFlags.NonPublic);
        Until(() => On(form, () => (bool)loaded.GetValue(form)));
        return form;
    }

    /// <summary>
    /// Mono's finalizer of a dialog that was shown and never disposed lays out its owner on the
    /// finalizer thread, which can end the process; the tests keep the forms they meet from it.
    /// </summary>
    static void Kept(Form form)
    {
        GC.SuppressFinalize(form);
    }

    /// <summary>The text of the next message box, which is then closed.</summary>
    public static string Message()
    {
        Form box = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible));
        Kept(box);
        string text = Field<string>(box, "msgbox_text");
        box.BeginInvoke((Action)box.Close);
        Until(() => !Application.OpenForms.Cast<Form>().Contains(box));
        return text;
    }

    /// <summary>Runs an action on the form's UI thread and waits for it.</summary>
    public static T On<T>(Control control, Func<T> action)
    {
        return (T)control.Invoke(action);
    }

    /// <summary>Starts an action on the form's UI thread, such as a click that opens a dialog.</summary>
    public static void Post(Control control, Action action)
    {
        control.BeginInvoke(action);
    }

    public static T Field<T>(object owner, string name)
    {
        for (Type type = owner.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null)
                return (T)field.GetValue(owner);
        }
        throw new MissingFieldException(owner.GetType().Name, name);
    }
}
