/*
 * Runs the tray application end to end. Each test launches RdService.exe under mono with IPIN
 * 123456, creates and displays a ProcessIcon in this process, and waits until its private RD_ui
 * field reports the device ready. Private members are reached by reflection, and menu items are
 * clicked through the NotifyIcon's context menu. A WinForms timer reads and closes modal boxes
 * while the click blocks. Results are checked through balloon text, menu item text, dialog text
 * and the service's HTTP answer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ACPL_Iris_RegDev_UI;
using Xunit;

namespace ValviNor.Tests
{
    // Each test starts the RD service stand-in and joins ProcessIcon as Program does; they share its ports.
    public class ProcessIconTests : IDisposable
    {
        Process service;
        ProcessIcon pi;

        void StartService(String args = "")
        {
            service = Process.Start(new ProcessStartInfo("mono", "RdService.exe --ipin 123456 " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the service prints its first console line, which it writes
            // only after both of its listeners have started.
            service.StandardOutput.ReadLine();
        }

        void Start(String args = "")
        {
            StartService(args);
            pi = new ProcessIcon();
            pi.Display();
            // isDeviceReady turns true once an INFO line with a leading 1 arrives, so this waits
            // up to ten seconds for the line channel.
            Assert.True(SpinWait.SpinUntil(() => Field<RegDevice_UI>("RD_ui").isDeviceReady(), 10000));
        }

        public void Dispose()
        {
            // a balloon that the reader thread is still showing would deadlock with NotifyIcon.Dispose under Mono
            Thread.Sleep(500);
            pi.Dispose();
            // A test may already have killed the service, and Kill on an exited process throws.
            if (!service.HasExited)
            {
                service.Kill();
            }
            service.WaitForExit();
        }

        T Field<T>(String name)
        {
            // GetField returns null when no private instance field has that name, and the call
            // then throws.
            return (T)typeof(ProcessIcon).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pi);
        }

        NotifyIcon Icon
        {
            get { return Field<NotifyIcon>("ni"); }
        }

        void WaitBalloon(String text)
        {
            // The balloon text current when the assertion fails becomes the failure message.
            Assert.True(SpinWait.SpinUntil(() => Icon.BalloonTipText == text, 10000), Icon.BalloonTipText);
        }

        // Clicks the menu item; returns what the modal box it opened said (and closes it), or null.
        String Shown(String item)
        {
            String shown = null;
            // PerformClick runs the item's handler on this thread. If the handler opens a modal
            // box, that box's loop pumps messages, so the timer ticks inside it every 200 ms,
            // records the text and closes the box, which lets PerformClick return. With no modal
            // box, the timer never ticks and null is returned.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // A form with a private msgbox_text field is read from that field. Any other
                    // modal form gives its top-level controls' texts joined by newlines, so
                    // AboutBox yields the label text, then OK.
                    shown = text != null ? (String)text.GetValue(form) : String.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text));
                    form.Close();
                }
            };
            timer.Start();
            Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
            timer.Dispose();
            return shown;
        }

        Form Window(Func<Form, bool> which)
        {
            Form found = null;
            Assert.True(SpinWait.SpinUntil(() => (found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(which)) != null, 10000));
            return found;
        }

        void Register(String ipin)
        {
            // Clearing the text first lets the following WaitBalloon see a new message even when
            // it equals the previous one.
            Icon.BalloonTipText = "";
            // The menu click must return without a modal box, so the prompt is found afterwards by
            // its title.
            Assert.Null(Shown("Register Device"));
            Form prompt = Window(f => f.Text == "Device Registration");
            // BeginInvoke makes the text edit and the OK click run on the thread that owns the
            // prompt.
            prompt.BeginInvoke((Action)(() =>
            {
                prompt.Controls.OfType<TextBox>().First().Text = ipin;
                prompt.AcceptButton.PerformClick();
            }));
        }

        void StopService()
        {
            service.Kill();
            WaitBalloon("Lanvevex RD service stopped.");
        }

        void ClickIcon()
        {
            // Calls the private click handler directly, with a null sender and a single left
            // click.
            typeof(ProcessIcon).GetMethod("ni_MouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pi, new Object[] { null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
        }

        [Fact]
        public void TestCapture()
        {
            Start();
            // Before registration, Test Capture answers with a box instead of capturing.
            Assert.Equal("Pl register device to Test.", Shown("Test Capture"));
            Register("123456");
            WaitBalloon("Device registered.");
            Assert.Equal("Test Capture done", Shown("Test Capture"));
        }

        [Fact]
        public void RegisterDevice()
        {
            Start();
            // An empty IPIN must produce no balloon: half a second later the text that Register
            // cleared is still empty.
            Register("");
            Thread.Sleep(500);
            Assert.Equal("", Icon.BalloonTipText);
            Register("999");
            WaitBalloon("IPIN refused.");
            Register("123456");
            WaitBalloon("Device registered.");
        }

        [Fact]
        public void CheckForUpdate()
        {
            // The expected balloon depends on 9.9 being above the service's own assembly version;
            // otherwise the service reports that it is up to date.
            Start("--latest 9.9");
            Assert.Null(Shown("Check for Update"));
            WaitBalloon("Version 9.9 is available.");
            StopService();
            // With the service killed, the same item opens a box instead of a balloon.
            Assert.Equal("Pl check 'Irishield Device SDK' service is running.", Shown("Check for Update"));
        }

        [Fact]
        public void GroupCapture()
        {
            Start();
            Register("123456");
            WaitBalloon("Device registered.");
            // The first round picks both positions and expects success with iCount 2. The second
            // round clicks Abort, which ends the service's capture loop with error code 730.
            foreach (String[] picks in new[] { new[] { "LEFT_IRIS", "RIGHT_IRIS" }, new[] { "Abort" } })
            {
                String answer = null;
                // The HTTP call blocks until the capture ends, so it runs on its own thread while
                // this thread clicks the window. An iCount of 2 sends the service down its
                // group-capture path.
                Thread client = new Thread(() => answer = new WebClient().UploadString("http://localhost:11100/rd/capture", "CAPTURE",
                    "<PidOptions><Opts iCount=\"2\" posh=\"LEFT_IRIS,RIGHT_IRIS\" timeout=\"10000\" /></PidOptions>"));
                client.Start();
                Form window = Window(f => f is frmStatus && f.Visible);
                foreach (String pick in picks)
                {
                    // Position buttons are found by their Name, which holds the position text;
                    // Abort has no Name and is found by its Text.
                    Control button = window.Controls.Find(pick, true).FirstOrDefault() ?? window.Controls.Cast<Control>().First(c => c.Text == pick);
                    window.BeginInvoke((Action)(() => ((Button)button).PerformClick()));
                }
                Assert.True(client.Join(15000));
                Assert.Contains(picks.Length == 2 ? "errCode=\"0\" errInfo=\"\" iCount=\"2\"" : "errCode=\"730\"", answer);
                // The next round looks for a visible capture window, so this round must first see
                // this one hidden.
                Assert.True(SpinWait.SpinUntil(() => !window.Visible, 10000));
            }
        }

        [Fact]
        public void Status()
        {
            Start();
            ClickIcon();
            Assert.Equal("Ready", Icon.ContextMenuStrip.Items["Status"].Text);
            Assert.Equal("Irishield Device Connected.", Icon.BalloonTipText);
            StopService();
            ClickIcon();
            Assert.Equal("Service", Icon.ContextMenuStrip.Items["Status"].Text);
            // a service seen running again by the controller alone, then stopped
            StartService();
            ClickIcon();
            // The service is started again without waiting for its line channel, and this status
            // text is expected in that state.
            Assert.Equal("Irishield Device", Icon.ContextMenuStrip.Items["Status"].Text);
            service.Kill();
            service.WaitForExit();
            ClickIcon();
            Assert.Equal("Service", Icon.ContextMenuStrip.Items["Status"].Text);
        }

        [Fact]
        public void About()
        {
            Start();
            String about = Shown("About");
            // The version in the dialog comes from the application assembly, read through
            // AboutBox.
            Assert.Contains("ValviNor\nVersion 1.0.0.0", about);
        }
    }
}
