using System;
using System.Windows.Forms;

namespace _11090306
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Runs the main window's message loop on an STA thread until that window closes.
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }   //Main()
    }
}
