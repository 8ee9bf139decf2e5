using System;
using System.Windows.Forms;

namespace FileSearch
{
    // CLASS: Program
    // PURPOSE: starts the program with its main window
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
