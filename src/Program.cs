using System;
using System.Windows.Forms;

namespace LanmeLio.PowerPlanner
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Simulation.On = Array.IndexOf(args, "--simulate") >= 0;
            // The desktop sample is a demo too, so its switch alone opens it.
            bool desktopDemo = Array.IndexOf(args, "--desktop-demo") >= 0;
            Application.Run(new MainWindow(desktopDemo || Array.IndexOf(args, "--demo") >= 0, desktopDemo));
        }
    }
}
