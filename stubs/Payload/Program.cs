// Stand-in for the program that MultiDesk carries and starts (outside code that can't be had here):
// an empty window titled MultiDesk.
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.Run(new Form { Text = "MultiDesk" });
    }
}
