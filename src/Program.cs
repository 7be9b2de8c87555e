/*
 * Removes the login item and exits before preferences load, or else loads preferences and
 * language. With --selftest it runs the host form directly; otherwise it hands creation and
 * reactivation callbacks to a shared app runner.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TellaRex;

static class Program
{
    internal const string Version = "1.1.0";

    internal static readonly Valnovik.Common.ProductInfo Product = new(
        name: "TellaRex", versionResource: "TellaRex",
        repo: "tellarex", version: Version, parentResource: "");

    [STAThread]
    static int Main(string[] args)
    {
        // Checked before Prefs.Load, so this switch exits with 0 without reading preferences.
        if (args.Contains("--remove-login-item")) { Login.Set(false); return 0; }

        Prefs.Load();
        L.Init(Prefs.S.Lang);

        if (args.Contains("--selftest"))
        {
            Valnovik.Common.ValnovikApp.Initialize();
            Application.Run(new HostForm(args));
            // The exit code is whatever Environment.ExitCode holds when the form's message loop
            // ends.
            return Environment.ExitCode;
        }

        return Valnovik.Common.ValnovikApp.Run(
            Product,
            args,
            create: () =>
            {
                // Only while LoginAsked is false is login turned on, and the flag is saved, so
                // later launches leave the user's choice alone.
                if (!Prefs.S.LoginAsked)
                {
                    Prefs.S.LoginAsked = true;
                    Login.Set(true);
                    Prefs.Save();
                }
                return new HostForm(args);
            },
            activate: _ => Host.ShowPanel());
    }
}
