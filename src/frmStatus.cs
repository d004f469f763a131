/*
 * A fixed-size capture window that shows status text and the latest image, and turns clicks into
 * events. Submit and Abort raise events with no arguments, and each position button raises
 * FingerSelectEvent with its own name. The owner fills the row of position buttons with
 * setPositionList, or resetPositionList for the two default names. It calls InitCapProcess at the
 * start of each capture, then setCapturedFlag as each position is done. Buttons are looked up by
 * the Name that setPositionList gives them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValviNor
{
    // The capture window: status, the latest iris image, a button for each iris position, Submit and Abort.
    public class frmStatus : Form
    {
        public delegate void AbortEventHandler();
        public event AbortEventHandler AbortEvent;
        public delegate void SubmitEventHandler();
        public event SubmitEventHandler SubmitEvent;
        public delegate void FingerSelectEventHandler(String position);
        public event FingerSelectEventHandler FingerSelectEvent;

        Label status = new Label() { Left = 5, Top = 5, Width = 290 };
        PictureBox image = new PictureBox() { Left = 70, Top = 30, Width = 160, Height = 120, SizeMode = PictureBoxSizeMode.Zoom };
        FlowLayoutPanel positions = new FlowLayoutPanel() { Left = 5, Top = 160, Width = 290, Height = 35 };

        public frmStatus()
        {
            Width = 310;
            Height = 270;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Button submit = new Button() { Text = "Submit", Left = 170, Width = 100, Top = 200 };
            Button abort = new Button() { Text = "Abort", Left = 30, Width = 100, Top = 200 };
            submit.Click += (sender, e) => { SubmitEvent?.Invoke(); };
            abort.Click += (sender, e) => { AbortEvent?.Invoke(); };
            Controls.Add(status);
            Controls.Add(image);
            Controls.Add(positions);
            Controls.Add(submit);
            Controls.Add(abort);
        }

        public void resetPositionList()
        {
            setPositionList("LEFT_IRIS,RIGHT_IRIS");
        }

        public void setPositionList(String list)
        {
            positions.Controls.Clear();
            // Split keeps empty entries, so an empty list or a trailing comma adds a button with
            // an empty name.
            foreach (String position in list.Split(','))
            {
                Button select = new Button() { Text = position, Name = position, Width = 120 };
                // The foreach variable is fresh in each iteration, so each button reports its own
                // position.
                select.Click += (sender, e) => { FingerSelectEvent?.Invoke(position); };
                positions.Controls.Add(select);
            }
        }

        public void InitCapProcess(int count)
        {
            Text = "Capture " + count + " iris";
            // Undoes every setCapturedFlag from the previous capture.
            foreach (Control select in positions.Controls)
            {
                select.BackColor = SystemColors.Control;
                select.Enabled = true;
            }
        }

        public void DisplayStatus(String text)
        {
            status.Text = text;
        }

        public void DisplayImage(Bitmap bitmap)
        {
            image.Image = bitmap;
        }

        public void setCapturedFlag(String position)
        {
            // The indexer matches Name ignoring case and returns null when no button has that
            // name, so an unknown position throws on the next line.
            Control select = positions.Controls[position];
            select.BackColor = Color.LightGreen;
            select.Enabled = false;
        }
    }
}
