// Stand-in for OBSDeck-Setup.exe, the installer that a separate setup tool builds. It is not that
// installer: it shows the command line it was given and exits with 0 on OK, 1 on Cancel.
using System;
using System.Windows.Forms;

namespace OBSDeck.Setup
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var answer = MessageBox.Show("OBSDeck-Setup " + string.Join(" ", args), "OBSDeck-Setup (stand-in)",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            return answer == DialogResult.OK ? 0 : 1;
        }
    }
}
