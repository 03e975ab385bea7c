/*
 * Runs the main window in a WinForms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace LeadScraperDesktop
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
