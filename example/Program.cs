/*
 * Starts Windows Forms on an STA thread and runs the BaslerGrab form until it closes.
 */
using System;
using System.Windows.Forms;

namespace BaslerGrabExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new BaslerGrab.BaslerGrab());
        }
    }
}
