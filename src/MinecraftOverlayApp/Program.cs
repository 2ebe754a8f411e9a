/*
 * Starts the Windows Forms message loop on an STA thread, with the overlay as the main form.
 */
namespace MinecraftOverlayApp
{
    using System;
    using System.Windows.Forms;

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
