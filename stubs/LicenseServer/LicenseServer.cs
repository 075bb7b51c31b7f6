// STAND-IN for the licensing service (the update-machine service of RegisterNewMac and the key
// portal of the add-on's licence check). It serves on 127.0.0.1 only and always refuses:
//   /API/updateMachine.php  answers "<r>0</r>", which CommonMethods.ExtractResult reads as failure
//                           (also when the program's query has no '?', as with no stored old ID);
//   /                       answers a key whose status is neither ERROR_200 nor ERROR_203;
//   any other path          answers 404.
// Run: mono LicenseServer.exe PORT
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public class RefusingLicenseListener
    {
        private readonly HttpListener listener = new HttpListener();

        public RefusingLicenseListener(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                string reply = null;
                if (path.StartsWith("/API/updateMachine.php"))
                    reply = "<r>0</r>";
                else if (path == "/")
                    reply = "<Response><![CDATA[<Master><Key status=\"202\" expiry=\"\"/></Master>]]></Response>";

                context.Response.StatusCode = reply == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(reply ?? "Not Found");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var server = new RefusingLicenseListener(port);
            server.Start();
            Console.WriteLine("License service stand-in refusing on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
