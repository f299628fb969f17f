using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Vybe
{
    internal static class Program
    {
        // Held for the app's whole lifetime so the installer can tell it is running.
        private const string InstallerMutex = "VybeDesktopApp";

        // Single instance: a second launch (or a vybe:// link) hands its link
        // to the running window over a local pipe and exits.
        private static readonly string PipeName =
            "info.taltevia.vybe." + Environment.UserName;

        [STAThread]
        private static void Main(string[] args)
        {
            string link = args.FirstOrDefault(a => a.StartsWith("vybe:", StringComparison.OrdinalIgnoreCase));

            // The mutex name includes the user name, so each Windows user gets their own single
            // copy and pipe.
            using (Mutex mutex = new Mutex(true, "info.taltevia.vybe.single." + Environment.UserName, out bool first))
            {
                if (!first)
                {
                    // An empty message still reaches the running copy, which then only brings its
                    // window forward.
                    Forward(link ?? "");
                    return;
                }
                // This second mutex is never waited on; its existence alone is what the installer
                // checks.
                using (new Mutex(false, InstallerMutex))
                {
                    RegisterProtocol();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    MainForm form = new MainForm(link);
                    Listen(form);
                    Application.Run(form);
                }
            }
        }

        private static void RegisterProtocol()
        {
            try
            {
                string exe = Application.ExecutablePath;
                // %1 is quoted so links containing spaces arrive as a single argument.
                string command = "\"" + exe + "\" \"%1\"";
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vybe"))
                using (RegistryKey cmd = key.CreateSubKey(@"shell\open\command"))
                {
                    // Keys are rewritten only when the command differs, e.g. after the app moved
                    // to a new folder.
                    if (cmd.GetValue("") as string == command) return; // already pointed right

                    key.SetValue("", "URL:Vybe sign-in");
                    key.SetValue("URL Protocol", "");
                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                    cmd.SetValue("", command);
                }
            }
            catch (Exception) { /* read-only profile etc. — sign-in links just won't open us */ }
        }

        private static void Forward(string message)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits up to 3 s for the running copy's listener; on timeout the link is
                    // lost.
                    pipe.Connect(3000);
                    using (StreamWriter writer = new StreamWriter(pipe)) writer.Write(message);
                }
            }
            catch (Exception) { /* the running copy is wedged; nothing useful to do */ }
        }

        private static void Listen(MainForm form)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        string message;
                        using (NamedPipeServerStream server =
                            new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                        {
                            server.WaitForConnection();
                            using (StreamReader reader = new StreamReader(server)) message = reader.ReadToEnd();
                        }
                        // HandleLink touches the form and WebView2, so it is marshaled onto the UI
                        // thread, once the form has the window handle that BeginInvoke needs.
                        SpinWait.SpinUntil(() => form.IsHandleCreated);
                        form.BeginInvoke((Action)(() => form.HandleLink(message)));
                    }
                    catch (Exception) { Thread.Sleep(500); }
                }
            })
            { IsBackground = true, Name = "activation" }.Start();
        }
    }
}
