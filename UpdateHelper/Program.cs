/*
 * Picks the helper's mode from the command line: with --apply and five values it applies an update
 * without any UI, otherwise it shows the update dialog.
 */
using System;
using System.Windows.Forms;

namespace ZensaVia
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length >= 6 && args[0] == "--apply")
            {
                FrmUpdate.ApplyUpdateFromArgs(args[1], args[2], args[3], args[4], args[5]);
                return;
            }

            UpdateLanguageHelper.Apply(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmUpdate(args));
        }
    }
}
