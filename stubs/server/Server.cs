// Stand-in for the update, licence and telemetry server of CresusUpdater, which can't be reached
// from here: an HttpListener on 127.0.0.1, at the port given on the command line.
//   GET  /load/<page>                 a page of the load/ folder shipped beside this program
//   GET  /dynamics/version-query.php  "version=" and "message=" lines for ?software=, from versions.txt
//   GET  /dynamics/caas-query.php     the refusal 904: a licence server stand-in always refuses
//   POST /telemetry                   stores the payload in the telemetry folder and accepts it
// Usage: mono CresusUpdaterServer.exe <port> [<telemetry folder>]
namespace CresusUpdaterServer
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    static class Server
    {
        static void Main(string[] args)
        {
            string folder = args.Length > 1 ? args[1] : Path.Combine (Path.GetTempPath (), "cresus-telemetry");
            Directory.CreateDirectory (folder);

            HttpListener listener = new HttpListener ();
            listener.Prefixes.Add ("http://127.0.0.1:" + args[0] + "/");
            listener.Start ();
            Console.WriteLine ("Listening on http://127.0.0.1:{0}/, telemetry in {1}", args[0], folder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext ();
                HttpListenerRequest request = context.Request;
                Console.WriteLine ("{0} {1}", request.HttpMethod, request.Url.PathAndQuery);

                int status = 200;
                byte[] body;

                if (request.Url.AbsolutePath.StartsWith ("/load/"))
                {
                    string path = Path.Combine (Server.Home, "load", Path.GetFileName (request.Url.AbsolutePath));
                    status = File.Exists (path) ? 200 : 404;
                    body = status == 200 ? File.ReadAllBytes (path) : new byte[0];
                }
                else if (request.Url.AbsolutePath == "/dynamics/version-query.php")
                {
                    string answer = Server.FindVersion (request.QueryString["software"]);
                    status = answer == null ? 404 : 200;
                    body = Encoding.UTF8.GetBytes (answer ?? "");
                }
                else if (request.Url.AbsolutePath == "/dynamics/caas-query.php")
                {
                    body = Encoding.UTF8.GetBytes ("904 no licence for this IUC");
                }
                else if (request.Url.AbsolutePath == "/telemetry" && request.HttpMethod == "POST")
                {
                    string name = string.Format ("{0:yyyyMMdd-HHmmss-fffffff}-{1}.xml", DateTime.Now, request.QueryString["source"]);

                    using (FileStream file = File.Create (Path.Combine (folder, name)))
                    {
                        request.InputStream.CopyTo (file);
                    }

                    body = Encoding.UTF8.GetBytes ("OK");
                }
                else
                {
                    status = 404;
                    body = new byte[0];
                }

                context.Response.StatusCode = status;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write (body, 0, body.Length);
                context.Response.Close ();
            }
        }

        /// <summary>
        /// versions.txt holds a line a product: software, newest version and an optional message,
        /// separated by tabs; null for a product it does not list.
        /// </summary>
        static string FindVersion(string software)
        {
            foreach (string line in File.ReadAllLines (Path.Combine (Server.Home, "versions.txt")))
            {
                string[] items = line.Split ('\t');

                if (items.Length > 1 && items[0] == software)
                {
                    return "version=" + items[1] + "\n" + (items.Length > 2 ? "message=" + items[2] + "\n" : "");
                }
            }

            return null;
        }

        static string Home
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
    }
}
