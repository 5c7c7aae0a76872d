// Stand-in for the update endpoint of the Zalnetec admin web service, which can't be had here:
// GET ...?application={application}&currentVersionString={installedVersion} answers with the newest
// <folder>/<application>/<version>.zip above the current version, an empty body when there is none,
// and 404 with a German message for an application without a folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace zalnetec.awm.updateserver
{
    public static class UpdateServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Update-Server läuft auf {0} mit {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), folder);
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            string application = context.Request.QueryString["application"] ?? "";
            Version.TryParse(context.Request.QueryString["currentVersionString"], out Version current);
            string applicationFolder = Path.Combine(folder, application);
            byte[] body = new byte[0];
            if (application == "" || !Directory.Exists(applicationFolder))
            {
                context.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes("Keine Updates für die Anwendung '" + application + "' vorhanden");
            }
            else
            {
                string newest = Directory.GetFiles(applicationFolder, "*.zip")
                    .Select(zip => new { zip, version = Version.TryParse(Path.GetFileNameWithoutExtension(zip), out Version version) ? version : null })
                    .Where(update => update.version != null && update.version > current)
                    .OrderByDescending(update => update.version)
                    .Select(update => update.zip)
                    .FirstOrDefault();
                if (newest != null)
                {
                    body = File.ReadAllBytes(newest);
                }
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
