using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace CresusUpdater.Tests
{
    /// <summary>
    /// The stand-in server of stubs/, started once for all the tests on a free loopback port, with
    /// its own telemetry folder; the server setting of this process points at it.
    /// </summary>
    static class StandIn
    {
        static StandIn()
        {
            StandIn.Root = AppDomain.CurrentDomain.BaseDirectory;

            while (!File.Exists (Path.Combine (StandIn.Root, "stubs", "start")))
            {
                StandIn.Root = Path.GetDirectoryName (StandIn.Root.TrimEnd ('/'));
            }

            int port = StandIn.FreePort ();
            StandIn.Url = "http://127.0.0.1:" + port;
            StandIn.Telemetry = StandIn.NewFolder ();
            Environment.SetEnvironmentVariable ("CRESUS_UPDATER_SERVER", StandIn.Url);

            var server = Process.Start (new ProcessStartInfo ("mono")
            {
                Arguments = $"\"{StandIn.Root}/stubs/server/bin/Debug/net48/CresusUpdaterServer.exe\" {port} \"{StandIn.Telemetry}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });

            // The handler touches no static member: it would wait for the end of this constructor.
            var log = StandIn.log;
            var ready = new ManualResetEventSlim ();
            server.OutputDataReceived += (sender, e) =>
            {
                lock (log)
                {
                    log.Add (e.Data ?? "");
                }

                ready.Set ();
            };
            server.BeginOutputReadLine ();
            // xunit runs the tests in an application domain of their own, unloaded at the end.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => server.Kill ();
            ready.Wait (30000);
        }

        public static string Root { get; }
        public static string Url { get; }
        public static string Telemetry { get; }
        static readonly List<string> log = new List<string> ();

        public static int FreePort()
        {
            var probe = new TcpListener (IPAddress.Loopback, 0);
            probe.Start ();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop ();
            return port;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine (Path.GetTempPath (), "cresus-tests", Guid.NewGuid ().ToString ("N"));
            Directory.CreateDirectory (dir);
            return dir;
        }

        public static bool Logged(string text)
        {
            lock (StandIn.log)
            {
                return StandIn.log.Any (x => x.Contains (text));
            }
        }
    }

    /// <summary>
    /// One user of this machine: a home, a temp folder and a registry of its own, in which the
    /// program runs through the README's start command (stubs/start).
    /// </summary>
    sealed class Sandbox
    {
        public Sandbox()
        {
            this.Dir = StandIn.NewFolder ();
            Directory.CreateDirectory (this.Temp);
            Directory.CreateDirectory (this.AppData);
        }

        public string Dir { get; }
        public string Temp => Path.Combine (this.Dir, "tmp");
        public string AppData => Path.Combine (this.Dir, "home", ".local", "share", "Quanotra");
        public string Settings => File.ReadAllText (Path.Combine (this.AppData, "CresusUpdater.settings"));
        public string MoreSettings => File.ReadAllText (Path.Combine (this.AppData, "CresusUpdater-01.settings"));
        public string PagePath => Path.Combine (this.Dir, "page.html");

        /// <summary>
        /// Registers an installed product as its installer does, under
        /// HKEY_LOCAL_MACHINE\Software\Quanotra\subPath in Mono's registry.
        /// </summary>
        public void Register(string subPath, string version, string idName, string id)
        {
            string dir = Path.Combine (this.Dir, "registry", "LocalMachine", "software", "quanotra", subPath.ToLowerInvariant ().Replace ('\\', '/'));
            Directory.CreateDirectory (dir);
            File.WriteAllText (Path.Combine (dir, "values.xml"),
                $"<values>\n<value name=\"Version\" type=\"string\">{version}</value>\n<value name=\"{idName}\" type=\"string\">{id}</value>\n</values>\n");
        }

        /// <summary>
        /// Marks the news page of the stand-in server as seen, so that it does not take the place
        /// of the list; with today set too, the window is not shown without -force-update.
        /// </summary>
        public void SeeNews(bool today = false)
        {
            File.WriteAllText (Path.Combine (this.AppData, "CresusUpdater-01.settings"), "notification-id\t2026-12-01\n");

            if (today)
            {
                File.WriteAllText (Path.Combine (this.AppData, "CresusUpdater.settings"), "warn-mode:WarnAgain\n");
            }
        }

        public (Process, Task<string>) Start(params string[] args)
        {
            var info = new ProcessStartInfo ("bash")
            {
                Arguments = $"\"{StandIn.Root}/stubs/start\" " + string.Join (" ", args.Select (x => "\"" + x + "\"")),
                WorkingDirectory = this.Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            info.EnvironmentVariables["HOME"] = Path.Combine (this.Dir, "home");
            info.EnvironmentVariables["TMPDIR"] = this.Temp;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine (this.Dir, "registry");
            info.EnvironmentVariables["CRESUS_UPDATER_SERVER"] = StandIn.Url;

            var process = Process.Start (info);
            var stdout = process.StandardOutput.ReadToEndAsync ();
            var stderr = process.StandardError.ReadToEndAsync ();
            return (process, Task.WhenAll (stdout, stderr).ContinueWith (x => stdout.Result + stderr.Result));
        }

        /// <summary>
        /// Waits for the end of the program and of every process that holds its output (the temp
        /// copy of -force-copy too); returns the exit code and what they wrote.
        /// </summary>
        public (int, string) Finish((Process, Task<string>) run)
        {
            var (process, output) = run;
            bool done = process.WaitForExit (60000) && output.Wait (60000);

            if (!done)
            {
                process.Kill ();
            }

            Assert.True (done, "the program did not end");
            return (process.ExitCode, output.Result);
        }

        public (int, string) Run(params string[] args) => this.Finish (this.Start (args));

        /// <summary>
        /// Starts the program, waits for its window (titled windowName), lets act click in it,
        /// then clicks the close button as a user does and waits for the end.
        /// </summary>
        public (int, string) RunWindow(string windowName, Action<string, int> act, params string[] args)
        {
            var run = this.Start (args);
            var process = run.Item1;
            string window = "";

            for (int i = 0; i < 300 && window.Length == 0 && !process.HasExited; i++)
            {
                Thread.Sleep (100);
                window = Sandbox.XDoTool ("search --name " + windowName).Split ('\n')[0].Trim ();
            }

            Assert.True (window.Length > 0, "no window " + windowName);
            Thread.Sleep (500);

            string geometry = Sandbox.XDoTool ("getwindowgeometry " + window);
            int height = int.Parse (geometry.Substring (geometry.LastIndexOf ('x') + 1).Trim ());

            act?.Invoke (window, height);
            Sandbox.Click (window, 558, height - 32);
            return this.Finish (run);
        }

        public static void Click(string window, int x, int y)
        {
            Sandbox.XDoTool ($"mousemove --window {window} {x} {y} click 1");
            Thread.Sleep (300);
        }

        public static string XDoTool(string args)
        {
            var xdotool = Process.Start (new ProcessStartInfo ("xdotool", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });

            string text = xdotool.StandardOutput.ReadToEnd ();
            xdotool.WaitForExit ();
            return text;
        }
    }
}
