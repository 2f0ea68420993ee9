using System.Globalization;

namespace FlightKit.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // The interface language can change at runtime (header switcher). To refresh every
        // translated string we rebuild the window: remember position, page and state, apply
        // the saved language to the thread cultures, then reopen.
        Rectangle? bounds = null;
        FormWindowState state = FormWindowState.Normal;
        var page = 0;
        var startCulture = CultureInfo.CurrentCulture;
        // Each pass runs one window. The loop ends unless that window closed because of a language
        // switch.
        while (true)
        {
            // Keep the startup culture when it already matches the saved language.
            var culture = startCulture.TwoLetterISOLanguageName == L.Current
                ? startCulture
                : CultureInfo.CreateSpecificCulture(L.Current);
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            var form = new MainForm(page);
            // Bounds is null on the first pass, so the first window keeps its centered default
            // size and position.
            if (bounds is { } b)
            {
                // StartPosition must be Manual, or CenterScreen would override the restored
                // Bounds.
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = b;
                // The state is set after Bounds, so a maximized window restores to the saved
                // normal size.
                form.WindowState = state;
            }

            Application.Run(form);
            if (!form.LanguageChanged) break;
            bounds = form.LastBounds;
            state = form.LastState;
            page = form.CurrentPage;
        }
    }
}
