using System;
using System.Windows.Forms;

namespace Valnovik.Common;

/// <summary>The start of every Valnovik tray program: one instance, one form, one message loop.</summary>
public static class ValnovikApp
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }

    /// <summary>Runs the program unless it is already running; then the running one is asked to
    /// show itself and this one ends at once. <paramref name="activate"/> is what the running one
    /// does when a second start asks for it. Returns the exit code.</summary>
    public static int Run(ProductInfo product, string[] args, Func<Form> create, Action<Form> activate)
    {
        Initialize();
        using var instance = SingleInstance.Claim(product);
        if (instance is null) return 0;
        var form = create();
        instance.BringForwardOnRequest(form, () => activate(form));
        // The loop has no main form: a tray program's window is never shown, so it never loads,
        // and Mono ticks a Forms timer only while the main form has loaded or there is none.
        form.Show();
        Application.Run(new ApplicationContext());
        return Environment.ExitCode;
    }
}
