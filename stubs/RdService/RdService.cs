// Stand-in for the Lanvevex RD service (Windows service ACPL_lanvevex_RDSERVICE), which drives the IriShield device
// and talks to the registration and update servers. Its device draws a plain picture; the IPIN the registration site
// would issue is --ipin, the newest version the update server offers is --latest.
// Usage: mono RdService.exe [--port 11100] [--ipin IPIN] [--latest VERSION]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace RdService
{
    static class RdService
    {
        static String port = "11100", ipin = null;
        static Version own = Assembly.GetExecutingAssembly().GetName().Version, latest = own;
        static bool registered = false;
        static StreamWriter ui = null;
        static BlockingCollection<String> picks = new BlockingCollection<String>();

        static void Main(String[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = args[i + 1];
                else if (args[i] == "--ipin") ipin = args[i + 1];
                else if (args[i] == "--latest") latest = new Version(args[i + 1]);
            }
            TcpListener lines = new TcpListener(IPAddress.Loopback, 11099);
            lines.Start();
            new Thread(() => Accept(lines)) { IsBackground = true }.Start();
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://localhost:" + port + "/rd/");
            http.Start();
            Console.WriteLine("RD service on port " + port);
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                String answer;
                try
                {
                    answer = Capture(new StreamReader(context.Request.InputStream).ReadToEnd());
                }
                catch (Exception)
                {
                    answer = Answer("740", "Invalid PidOptions", 0);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static void Accept(TcpListener lines)
        {
            while (true)
            {
                TcpClient client = lines.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Send(String line)
        {
            try
            {
                lock (picks)
                {
                    ui.WriteLine(line);
                }
            }
            catch (Exception)
            {
            }
        }

        static void Info()
        {
            Send("INFO:1," + (registered ? 1 : 0) + "," + port);
        }

        static void Serve(TcpClient client)
        {
            StreamReader reader = new StreamReader(client.GetStream());
            lock (picks)
            {
                ui = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            }
            Info();
            String line;
            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line == "STATUS:")
                    {
                        Info();
                    }
                    else if (line == "REGISTER_DEV:")
                    {
                        Send("GET_IPIN:");
                    }
                    else if (line.StartsWith("REGISTER_REQ:") && ipin != null && line.Substring(13) == ipin)
                    {
                        registered = true;
                        Send("MSG:Device registered.");
                        Info();
                    }
                    else if (line.StartsWith("REGISTER_REQ:"))
                    {
                        Send("MSG:IPIN refused.");
                    }
                    else if (line == "CHK_UPDATE:")
                    {
                        Send(latest > own ? "MSG:Version " + latest + " is available." : "MSG:RD service is up to date.");
                    }
                    else
                    {
                        picks.Add(line);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        static void CaptureIris()
        {
            Send("STATUS:Capturing iris...");
            using (Bitmap eye = new Bitmap(160, 120))
            using (Graphics g = Graphics.FromImage(eye))
            using (MemoryStream png = new MemoryStream())
            {
                g.Clear(Color.White);
                g.FillEllipse(Brushes.SaddleBrown, 50, 30, 60, 60);
                g.FillEllipse(Brushes.Black, 68, 48, 24, 24);
                eye.Save(png, ImageFormat.Png);
                Send("IMAGE:" + Convert.ToBase64String(png.ToArray()));
            }
        }

        static String Capture(String pidOptions)
        {
            if (!registered)
            {
                return Answer("720", "Device not registered", 0);
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pidOptions);
            XmlElement opts = (XmlElement)doc.SelectSingleNode("//Opts");
            int count = opts.GetAttribute("iCount") == "" ? 1 : int.Parse(opts.GetAttribute("iCount"));
            int timeout = opts.GetAttribute("timeout") == "" ? 20000 : int.Parse(opts.GetAttribute("timeout"));
            List<String> left = new List<String>(opts.GetAttribute("posh").Split(','));
            if (count == 1)
            {
                Send("START_CAPTURE:");
                CaptureIris();
                Send("END_CAPTURE:");
                return Answer("0", "", 1);
            }
            while (picks.TryTake(out String stale))
            {
            }
            Send("GRP_CAPTURE:" + count + ",POSITION:" + String.Join(",", left));
            int captured = 0;
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            String error = null;
            while (captured < count && error == null)
            {
                String pick;
                if (!picks.TryTake(out pick, (int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds)))
                {
                    error = "Capture timed out";
                }
                else if (pick == "Abort_Capture")
                {
                    error = "Capture aborted";
                }
                else if (pick == "Force_Submit")
                {
                    error = captured > 0 ? "" : "No iris captured";
                }
                else if (pick.StartsWith("IRIS POS:"))
                {
                    CaptureIris();
                    left.Remove(pick.Substring(9));
                    Send("CAPTURE_DONE:" + pick.Substring(9));
                    if (++captured < count)
                    {
                        Send("SELECT_IRIS:" + (count - captured) + ",POSITION:" + String.Join(",", left));
                    }
                }
            }
            Send("END_CAPTURE:");
            return String.IsNullOrEmpty(error) ? Answer("0", "", captured) : Answer("730", error, captured);
        }

        static String Answer(String errCode, String errInfo, int count)
        {
            return "<PidData><Resp errCode=\"" + errCode + "\" errInfo=\"" + errInfo + "\" iCount=\"" + count + "\" ts=\""
                + DateTime.Now.ToString("s") + "\" /></PidData>";
        }
    }
}
