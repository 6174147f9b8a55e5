/*
 * Starts the Windows Forms app and hands the command-line arguments to TaltatecWindow.
 */
using System;
using System.Windows.Forms;

public static class TaltatecProgram {
    [STAThread]
    public static void Main(string[] arguments) { Application.EnableVisualStyles(); Application.Run(new TaltatecWindow(arguments)); }
}
