// Replacement for the device maker's library ACPL_Iris_RegDev_UI, which is not to be had: the line channel
// to the RD service on 127.0.0.1:11099, one TYPE:payload line a message, read on its own background thread.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ACPL_Iris_RegDev_UI
{
    public class RegDevice_UI : IDisposable
    {
        public delegate void MessageEventHandler(String data, Object msgObj);
        public event MessageEventHandler MessageEvent;
        public delegate void BaloonEventHandler(String tip);
        public event BaloonEventHandler BaloonEvent;
        public delegate void ServiceStopEventHandler();
        public event ServiceStopEventHandler ServiceStopEvent;
        public delegate void ProcessEventHandler();
        public event ProcessEventHandler ProcessEvents;

        TcpClient client;
        StreamWriter writer;
        bool connected, ready, registered;
        String port = "11100";

        public RegDevice_UI()
        {
            try
            {
                client = new TcpClient("127.0.0.1", 11099);
                writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                connected = true;
                new Thread(Read) { IsBackground = true }.Start();
            }
            catch (SocketException)
            {
            }
        }

        void Read()
        {
            MessageEvent?.Invoke("SERVICE", true);
            List<byte> line = new List<byte>();
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    if (!stream.DataAvailable)
                    {
                        if (client.Client.Poll(30000, SelectMode.SelectRead) && client.Available == 0)
                        {
                            break;
                        }
                        ProcessEvents?.Invoke();
                        continue;
                    }
                    int b = stream.ReadByte();
                    if (b != '\n')
                    {
                        line.Add((byte)b);
                        continue;
                    }
                    Receive(Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r'));
                    line.Clear();
                }
            }
            catch (Exception)
            {
            }
            if (connected)
            {
                connected = ready = false;
                MessageEvent?.Invoke("SERVICE", false);
                ServiceStopEvent?.Invoke();
                BaloonEvent?.Invoke("Lanvevex RD service stopped.");
                while (client != null)
                {
                    // the balloon is a window of this thread: keep it live until Dispose
                    ProcessEvents?.Invoke();
                    Thread.Sleep(30);
                }
            }
        }

        void Receive(String line)
        {
            int colon = line.IndexOf(':');
            String type = colon < 0 ? line : line.Substring(0, colon);
            String payload = colon < 0 ? "" : line.Substring(colon + 1);
            if (type == "INFO")
            {
                String[] info = payload.Split(',');
                ready = info[0] == "1";
                registered = info[1] == "1";
                port = info[2];
            }
            else if (type == "IMAGE")
            {
                MessageEvent?.Invoke(type, new Bitmap(new MemoryStream(Convert.FromBase64String(payload))));
            }
            else
            {
                MessageEvent?.Invoke(type, payload);
            }
        }

        public void Send2Service(String message)
        {
            lock (writer)
            {
                writer.WriteLine(message);
            }
        }

        public void Message2Service(String message)
        {
            Send2Service(message);
        }

        public bool isConnected2Service()
        {
            return connected;
        }

        public bool isDeviceReady()
        {
            return ready;
        }

        public bool isDeviceRegistered()
        {
            return registered;
        }

        public String RD_Port()
        {
            return port;
        }

        public void Dispose()
        {
            connected = false;
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
    }
}
