using System;
using System.Windows.Forms;

namespace PlayerExport
{
    static class Program
    {
        /// <summary>
        /// No argument: the user picks a scene; a file dropped on the exe; a file handed over by
        /// another program, with true or false for the zip.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string app = Application.ExecutablePath;
            if (args.Length == 0) { new Form1(app); }
            else if (args.Length == 1) { new Form1(app, args[0]); }
            else { new Form1(app, args[0], bool.Parse(args[1])); }
        }
    }
}
