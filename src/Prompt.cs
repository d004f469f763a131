/*
 * Builds a small modal form with a message, a labelled text box and OK and Cancel buttons. It
 * returns the typed text when OK is chosen and an empty string otherwise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValviNor
{
    public static class Prompt
    {
        public static String ShowDialog(String caption, String Msg,String lbl)
        {
            
            Form prompt = new Form()
            {
                Width = 300,
                Height = 130,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = caption,
                StartPosition = FormStartPosition.CenterScreen
            };
            Label textLabel = new Label() { Left = 5, Top = 5, Text = Msg, Width=290, TextAlign = ContentAlignment.MiddleCenter};
            Label IpinLabel = new Label() { Left = 50, Top = 30, Text = lbl };
            TextBox IPin = new TextBox() { Left = 80, Top = 30, Width=100};
            // Setting DialogResult on each button makes a click close the modal form with that
            // result. AcceptButton lets Enter trigger OK.
            Button confirmation = new Button() { Text = "Ok", Left = 170, Width = 100, Top = 70, DialogResult = DialogResult.OK };
            Button cancel = new Button() { Text = "Cancel", Left = 50, Width = 100, Top = 70, DialogResult = DialogResult.Cancel };
            confirmation.Click += (sender, e) => { prompt.Close();};
            prompt.Controls.Add(IPin);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(cancel);
            prompt.Controls.Add(IpinLabel);
            prompt.Controls.Add(textLabel);
            prompt.AcceptButton = confirmation;
            using (prompt)
            {
                // The text is read inside the using block, before the form and its controls are
                // disposed. Closing the form from the title bar yields Cancel, and so "".
                return prompt.ShowDialog() == DialogResult.OK ? IPin.Text : "";
            }
        }
    }
}
