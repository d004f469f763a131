/*
 * Runs a system-tray icon that reports whether a Windows service and a capture device are
 * available, and passes capture traffic between RD_ui and a status window. The constructor
 * subscribes to RD_ui's events and takes a first reading of the service state. Display must then
 * be called to show the icon and build its menu, and later code finds the menu's status item by
 * the name "Status". Messages from RD_ui drive frmStatus through a keyword dispatch, and the
 * window's position, abort and submit events are turned back into text commands sent through
 * RD_ui. Menu items start registration, update checks and a local HTTP test capture.
 */
using System;
using System.Configuration.Install;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ACPL_Iris_RegDev_UI;
using System.Net;
using System.Xml.Serialization;
using System.Xml;
using System.ServiceProcess;

namespace ValviNor
{
    class ProcessIcon : IDisposable
    {
        NotifyIcon ni;
        ServiceController servController = null;

        /// <summary>
        /// The status window that is open now, or null when there is none; it is replaced on each
        /// START_CAPTURE or GRP_CAPTURE and cleared when the service stops.
        /// </summary>
        frmStatus frmstatus = null;
        /// <summary>
        /// Last device-ready result; it stays false until UpdateDeviceStatus runs, which first
        /// happens on a tray click.
        /// </summary>
        bool lanvevexStatus = false;

        /// <summary>
        /// True when the service was last seen Running; it is set by the constructor, by each tray
        /// click and by a SERVICE message.
        /// </summary>
        bool isService = false;
        /// <summary>
        /// Stops a second About box from opening while one is already shown.
        /// </summary>
        bool isAboutLoaded = false;
        RegDevice_UI RD_ui = null;
        public ProcessIcon()
        {
            ni = new NotifyIcon();
            RD_ui = new RegDevice_UI();
            RD_ui.MessageEvent += new RegDevice_UI.MessageEventHandler(RD_ui_MessageEvent);
            RD_ui.BaloonEvent += new RegDevice_UI.BaloonEventHandler(showBaloon);
            RD_ui.ServiceStopEvent += new RegDevice_UI.ServiceStopEventHandler(RD_ui_ServiceStopEvent);
            RD_ui.ProcessEvents += new RegDevice_UI.ProcessEventHandler(RD_ui_ProcessEvents);

            // Refresh drops any cached state before Status is read. Status throws
            // InvalidOperationException when no service of this name is installed, and the empty
            // catch then leaves isService false.
            servController = new ServiceController("ACPL_lanvevex_RDSERVICE");
            servController.Refresh();
            try
            {
                if (servController.Status == ServiceControllerStatus.Running)
                {
                    isService = true;
                }
            }
            catch (InvalidOperationException)
            { }
        }
        /// <summary>
        /// Pumps the window message queue while RD_ui works, so the tray icon and status window can
        /// still repaint during long operations on the UI thread.
        /// </summary>
        private void RD_ui_ProcessEvents()
        {
            Application.DoEvents();
        }
        /// <summary>
        /// Hides and releases the status window when the service stops. Setting the field to null
        /// makes the next SELECT_IRIS build a new window instead of using the disposed one.
        /// </summary>
        private void RD_ui_ServiceStopEvent()
        {
            if (frmstatus != null)
            {
                frmstatus.Hide();
                frmstatus.Dispose();
                frmstatus = null;
            }
        }

        public void showBaloon(string Tip)
        {
            ni.BalloonTipTitle = "IRISHIELD SDK";
            ni.BalloonTipText = Tip;
            ni.ShowBalloonTip(2000);
        }

        public void Display()
        {
            // The click handler is attached here rather than in the constructor, so clicks are
            // handled only after Display has run.
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            ni.Icon = Resource1.bio_icon;
            ni.Text = "Lanvevex Registered Device Tools";
            ni.Visible = true;
            ni.ContextMenuStrip = new ContextMenuStrip();
            // The menu must exist before the Items["Status"] lookups below; ContextMenuCreate
            // gives that item the name "Status".
            ContextMenuCreate(ni.ContextMenuStrip);

            // lanvevexStatus is still false unless UpdateDeviceStatus ran first, so a first
            // Display normally shows the pink state even when the service is running; the real
            // state appears on the first click.
            if (isService && lanvevexStatus)
            {
                ni.ContextMenuStrip.Items["Status"].BackColor = Color.LightGreen;
                ni.ContextMenuStrip.Items["Status"].Text = "Ready";
            }
            else
            {
                if (!isService)
                {
                    ni.ContextMenuStrip.Items["Status"].BackColor = Color.Pink;
                    ni.ContextMenuStrip.Items["Status"].Text = "Service";
                }
                else
                {
                    ni.ContextMenuStrip.Items["Status"].BackColor = Color.Pink;
                    ni.ContextMenuStrip.Items["Status"].Text = "Irishield Device";
                }
            }
        }

        /// <summary>
        /// Stores the device state that Display and ni_MouseClick combine with isService to colour
        /// the status item and to choose the click balloon.
        /// </summary>
        public void UpdateDeviceStatus(bool connected)
        {
            if (connected)
            {
                ni.Icon = Resource1.bio_icon;
            }
            else
            {
                ni.Icon = Resource1.bio_icon;
            }
            this.lanvevexStatus = connected;
        }
        /// <summary>
        /// Disposes RD_ui, then the tray icon; disposing a NotifyIcon removes it from the
        /// notification area.
        /// </summary>
        public void Dispose()
        {
            RD_ui.Dispose();
            ni.Dispose();
        }

        /// <summary>
        /// Dispatches on substrings of data, and the first branch whose keyword occurs wins, so a
        /// data value containing both "STATUS" and "IMAGE" goes to the STATUS branch. The type of
        /// msgObj depends on the keyword: a string for most of them, a Bitmap for IMAGE and a bool
        /// for SERVICE. Each cast throws if the type does not match.
        /// </summary>
        private void RD_ui_MessageEvent(string data, object msgObj)
        {
            if (data.Contains("START_CAPTURE"))
            {
                // Any earlier window is disposed first, so only one status window exists at a
                // time. Only the abort event is wired here, so this window sends no position or
                // submit commands.
                frmstatus?.Dispose();
                frmstatus = new frmStatus();
                frmstatus.AbortEvent += new frmStatus.AbortEventHandler(frmstatus_AbortEvent);
                frmstatus.resetPositionList();
                frmstatus.Show();
                frmstatus.Refresh();
                // Passes a fixed 1, where the GRP_CAPTURE and SELECT_IRIS branches parse the
                // number from msgObj.
                frmstatus.InitCapProcess(1);
                Application.DoEvents();
            }
            else if (data.Contains("END_CAPTURE"))
            {
                // Only hides the window and keeps it, so later STATUS or IMAGE messages still
                // reach it.
                frmstatus.Hide();
            } else if(data.Contains("GRP_CAPTURE"))
            {
                frmstatus?.Dispose();
                frmstatus = new frmStatus();
                frmstatus.FingerSelectEvent += new frmStatus.FingerSelectEventHandler(sendNextFinger);
                frmstatus.AbortEvent += new frmStatus.AbortEventHandler(frmstatus_AbortEvent);
                frmstatus.SubmitEvent += new frmStatus.SubmitEventHandler(frmstatus_SubmitEvent);
                // msgObj is either "count" or "count,POSITION:list". For
                // "2,POSITION:LEFT_IRIS,RIGHT_IRIS", Plist becomes "LEFT_IRIS,RIGHT_IRIS" and
                // value becomes "2". The split happens only at the first comma, so commas inside
                // the list are kept.
                String value = (String)msgObj;
                if (value.IndexOf(",") > 0)
                {
                    String Plist = value.Substring(value.IndexOf(",") + 1);
                    Plist = Plist.Replace("POSITION:", "");
                    value = value.Substring(0, value.IndexOf(","));
                    frmstatus.setPositionList(Plist);
                }
                else
                {
                    frmstatus.resetPositionList();
                }
                frmstatus.Show();
                frmstatus.Refresh();
                frmstatus.InitCapProcess(int.Parse(value));
                frmstatus.DisplayStatus("Pl select IRIS to capture");
            }
            else if (data.Contains("STATUS"))
            {
                frmstatus.DisplayStatus((String)msgObj);
            }
            else if (data.Contains("IMAGE"))
            {
                if (msgObj != null)
                {
                    frmstatus.DisplayImage((Bitmap)msgObj);
                }
            }
            else if (data.Contains("SELECT_IRIS"))
            {
                // Unlike GRP_CAPTURE, this branch reuses a window that is already open and changes
                // only its status text. A new window is built, with its count and positions parsed
                // from msgObj, only when none exists.
                if (frmstatus == null)
                {
                    frmstatus = new frmStatus();
                    frmstatus.FingerSelectEvent += new frmStatus.FingerSelectEventHandler(sendNextFinger);
                    frmstatus.AbortEvent += new frmStatus.AbortEventHandler(frmstatus_AbortEvent);
                    frmstatus.SubmitEvent += new frmStatus.SubmitEventHandler(frmstatus_SubmitEvent);
                    String value = (String)msgObj;
                    if (value.IndexOf(",") > 0)
                    {
                        String Plist = value.Substring(value.IndexOf(",") + 1);
                        Plist = Plist.Replace("POSITION:", "");
                        value = value.Substring(0, value.IndexOf(","));
                        frmstatus.setPositionList(Plist);
                    }
                    else
                    {
                        frmstatus.resetPositionList();
                    }
                    frmstatus.Show();
                    frmstatus.Refresh();
                    frmstatus.InitCapProcess(int.Parse(value));
                }
                frmstatus.DisplayStatus("Pl select IRIS to capture");
            } else if (data.Contains("CAPTURE_DONE"))
            {
                frmstatus.setCapturedFlag((String)msgObj);
            }
            else if (data.Contains("MSG"))
            {
                showBaloon((String)msgObj);
            }
            else if (data.Contains("SERVICE"))
            {
                // Lets the service report its own state. This overrides the ServiceController
                // reading until the next tray click reads it again.
                isService = (bool)msgObj;
            } else if (data.Contains("GET_IPIN"))
            {
                // Blocks on a modal prompt. Prompt returns "" on cancel, so nothing is sent when
                // the user cancels or leaves the box blank; otherwise the trimmed PIN is sent
                // after the "REGISTER_REQ:" prefix.
                string iPin = Prompt.ShowDialog("Device Registration", "Pl register on \"www.device-registration.example\" and enter IPIN"," IPin:");
                if (iPin.Trim().Length > 0)
                {
                    RD_ui.Message2Service("REGISTER_REQ:" + iPin.Trim());
                }
            }
        }

        /// <summary>
        /// The status window's submit and abort buttons each map to a fixed command string sent to
        /// the service.
        /// </summary>
        private void frmstatus_SubmitEvent()
        {
            RD_ui.Message2Service("Force_Submit");
        }

        private void frmstatus_AbortEvent()
        {
            RD_ui.Message2Service("Abort_Capture");
        }

        /// <summary>
        /// The selected position is sent after a fixed prefix, so "LEFT_IRIS" is sent as "IRIS
        /// POS:LEFT_IRIS".
        /// </summary>
        private void sendNextFinger(string FpPos)
        {
            RD_ui.Message2Service("IRIS POS:" + FpPos);
        }
        /// <summary>
        /// Each click reads both the service state and the device state again before colouring the
        /// status item, so the menu a right click opens shows current values. Only a left click
        /// shows a balloon.
        /// </summary>
        private void ni_MouseClick(object sender, MouseEventArgs e)
        {
            servController.Refresh();
            try
            {
                if (servController.Status == ServiceControllerStatus.Running)
                {
                    isService = true;
                }
                else
                {
                    isService = false;
                }
            }
            catch (InvalidOperationException)
            {}
            UpdateDeviceStatus(RD_ui.isDeviceReady());

            if (isService && lanvevexStatus)
            {
                ni.ContextMenuStrip.Items["Status"].BackColor = Color.LightGreen;
                ni.ContextMenuStrip.Items["Status"].Text = "Ready";
            }
            else
            {
                if (!isService)
                {
                    ni.ContextMenuStrip.Items["Status"].BackColor = Color.Pink;
                    ni.ContextMenuStrip.Items["Status"].Text = "Service";
                }
                else
                {
                    ni.ContextMenuStrip.Items["Status"].BackColor = Color.Pink;
                    ni.ContextMenuStrip.Items["Status"].Text = "Irishield Device";
                }
            }

            // The checks run in order: if both flags are true, the balloon says connected. If the
            // device is not ready, it says not found whatever the service state. The last case is
            // a ready device with the service not running.
            if (e.Button == MouseButtons.Left)
            {
                if (lanvevexStatus && isService)
                {
                    showBaloon("Irishield Device Connected.");
                }
                else if (!lanvevexStatus)
                {
                    showBaloon("Irishield Device not found.");
                }
                else
                {
                    showBaloon("Lanvevex RD service not working.");
                }
            }
        }
        /// <summary>
        /// The status item is disabled and acts only as a label, and its Name is the key that
        /// Display and ni_MouseClick use. Items are added in menu order, with separators before
        /// test capture, before registration and before the update check.
        /// </summary>
        public void ContextMenuCreate(ContextMenuStrip menu)
        {
            ToolStripMenuItem mnuItem = new ToolStripMenuItem();
            mnuItem.Text = "Ready";
            mnuItem.BackColor = Color.LightGreen;
            mnuItem.Enabled = false;
            mnuItem.Name = "Status";
            menu.Items.Add(mnuItem);

            mnuItem = new ToolStripMenuItem();
            mnuItem.Text = "About";
            mnuItem.Click += new EventHandler(About_Click);
            mnuItem.Image = Resource1.About;
            menu.Items.Add(mnuItem);

            mnuItem = new ToolStripMenuItem();
            mnuItem.Text = "Restart";
            mnuItem.Click += new EventHandler(Restart_Click);
            menu.Items.Add(mnuItem);

            ToolStripSeparator tsep = new ToolStripSeparator();
            menu.Items.Add(tsep);
            mnuItem = new ToolStripMenuItem();
            mnuItem.Text = "Test Capture";
            mnuItem.Click += new EventHandler(Capture_Click);
            menu.Items.Add(mnuItem);
            menu.Items.Add(new ToolStripSeparator());
            mnuItem = new ToolStripMenuItem();
            mnuItem.Text = "Register Device";
            mnuItem.Click += new EventHandler(Register_Click);
            menu.Items.Add(mnuItem);
            menu.Items.Add(new ToolStripSeparator());

            mnuItem = new ToolStripMenuItem();
            mnuItem.Text = "Check for Update";
            mnuItem.Click += new EventHandler(Update_Click);
            menu.Items.Add(mnuItem);

        }

        void About_Click(Object sender, EventArgs e)
        {
            // ShowDialog blocks until the box closes, and only then is the flag cleared, so clicks
            // in the meantime do nothing.
            if (!isAboutLoaded)
            {
                isAboutLoaded = true;
                AboutBox aboutBox = new AboutBox();
                aboutBox.ShowDialog();
                isAboutLoaded = false;
            }
        }

        void Restart_Click(Object sender, EventArgs e)
        {
            Program.RestartApp();
        }

        /// <summary>
        /// Sends the update request only when RD_ui reports a connection to the service; otherwise
        /// it asks the user to check the service.
        /// </summary>
        void Update_Click(Object sender, EventArgs e)
        {
            if (RD_ui.isConnected2Service())
            {
                RD_ui.Send2Service("CHK_UPDATE:");
            }
            else
            {
                MessageBox.Show("Pl check 'Irishield Device SDK' service is running.");
            }
        }


        void Register_Click(Object sender, EventArgs e)
        {
            try
            {
                // If the first branch fails, device readiness is tested before the connection, so
                // a missing device is reported even when the service is down too. Exceptions are
                // swallowed, and the click then has no visible effect.
                if (RD_ui.isDeviceReady() && RD_ui.isConnected2Service())
                {
                    RD_ui.Send2Service("REGISTER_DEV:");
                }
                else if (!RD_ui.isDeviceReady())
                {
                    MessageBox.Show("Irishield device is not ready.");
                }
                else if (!RD_ui.isConnected2Service())
                {
                    MessageBox.Show("Pl check 'IRISHIELD IRIS SDK' service is running.");
                }
            }
            catch (Exception)
            {
            }
        }

        void Capture_Click(Object sender, EventArgs e)
        {
            try
            {
                // When the device is not ready, a STATUS: request is sent. The 200 ms sleep gives
                // the service time to answer before readiness is checked again. The sleep runs on
                // the UI thread whichever way the check goes.
                if (!RD_ui.isDeviceReady())
                {
                    RD_ui.Send2Service("STATUS:");
                }
                Thread.Sleep(200);

                if (RD_ui.isDeviceReady() && RD_ui.isDeviceRegistered())
                {
                    // The port comes from RD_ui.RD_Port(). The request uses the non-standard HTTP
                    // method CAPTURE and sends a fixed XML PidOptions body.
                    String url = "http://LocalHost:" + RD_ui.RD_Port() + "/rd/capture";
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    // Set the Method property of the request.
                    request.Method = "CAPTURE";
                    request.Credentials = CredentialCache.DefaultCredentials;
                    // Set the ContentType property of the WebRequest.
                    request.ContentType = "text/xml";

                    StreamWriter sw = new StreamWriter(request.GetRequestStream());
                    String data = "<PidOptions> <Opts fCount=\"\" fType=\"\" iCount=\"1\" iType=\"0\" pCount=\"0\" format=\"0\" pidVer=\"2.0\" env=\"S\" timeout=\"20000\" otp=\"\" posh=\"LEFT_IRIS,RIGHT_IRIS\" /> <Demo></Demo> </PidOptions>";
                    sw.WriteLine(data);
                    // Closing the writer flushes the body and closes the request stream, and this
                    // must happen before GetResponse is called.
                    sw.Close();

                    // Get the response.
                    WebResponse response = request.GetResponse();

                    Stream stream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(stream);
                    String responseData = reader.ReadToEnd();
                    response.Close();
                    // The serializer is given the root element name PidData explicitly, matching
                    // the element the response uses.
                    XmlSerializer indexSerializer = new XmlSerializer(typeof(PidData), new XmlRootAttribute("PidData"));
                    PidData pidData;
                    using (StringReader strm = new StringReader(responseData))
                    {
                        using (XmlReader xrdr = XmlReader.Create(strm))
                        { pidData = (PidData)indexSerializer.Deserialize(xrdr); }
                    }

                    if (pidData != null)
                    {
                        Resp fpResp = pidData.Resp;
                        // errCode is a string, so int.Parse converts it. "0" means success; any
                        // other number is shown with errInfo, for example "Error:-5  ->text". A
                        // value that is not a number throws and ends in the catch below.
                        if (fpResp != null && int.Parse(fpResp.errCode) == 0)
                        {
                            MessageBox.Show("Test Capture done");
                        }
                        else if (fpResp == null)
                        {
                            MessageBox.Show("No response");
                        }
                        else
                        {
                            MessageBox.Show("Error:-" + fpResp.errCode + "  ->" + fpResp.errInfo);
                        }
                    }
                    else
                    {
                        MessageBox.Show("No response");
                    }
                }
                else if (RD_ui.isDeviceReady())
                {
                    MessageBox.Show("Pl register device to Test.");
                }
                else
                {
                    MessageBox.Show("Irishield device is not ready.");
                }
            }
            catch (Exception)
            {
                // Every failure in the flow, such as a refused connection, bad XML or a parse
                // error, shows this same message.
                MessageBox.Show("test Fail");
            }
        }
    }
}
