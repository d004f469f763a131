/*
 * Creates a ProcessIcon and calls Display on it, then runs a message loop with no main form until
 * Application.Exit. The using block disposes the icon afterwards.
 */
using System;
using System.Windows.Forms;

namespace ValviNor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();
                Application.Run();
            }
        }

        public static void RestartApp()
        {
            Application.Restart();
        }
    }
}
