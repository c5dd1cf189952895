using System;
using System.Windows.Forms;

namespace MelnoRix.Efb.Restart
{
    static class Program
    {
        /// <summary>
        /// One argument: "process to wait for|program to restart|installer|installer..." runs the
        /// update, a plain process name restarts that program.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(args[0].Contains("|") ? (Form)new FormUpdate(args[0]) : new FormRestart(args[0]));
        }
    }
}
