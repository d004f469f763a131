using System;
using System.Reflection;
using System.Windows.Forms;

namespace ValviNor
{
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Assembly assembly = typeof(AboutBox).Assembly;
            Width = 300;
            Height = 170;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "About";
            StartPosition = FormStartPosition.CenterScreen;
            Label info = new Label() { Left = 10, Top = 10, Width = 270, Height = 70 };
            info.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product + "\nVersion " + assembly.GetName().Version
                + "\n" + assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company + "\n" + assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            // DialogResult OK closes the box when it is shown with ShowDialog.
            Button ok = new Button() { Text = "OK", Left = 95, Width = 100, Top = 90, DialogResult = DialogResult.OK };
            Controls.Add(info);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
