/*
 * Supplies the project's web addresses and opens them. Several properties choose a Japanese or
 * English page from Loc.Ja each time they are read. Open hands any address to the platform's own
 * opener.
 */
using System.Diagnostics;

namespace RennoBex.App;

/// <summary>Web pages of the project (manual, releases, inquiries, license).</summary>
public static class Links
{
    public const string Repo = "https://code.example/RennoBex";

    /// <summary>
    /// HowTo and the other Loc.Ja-based properties are computed on every read, so after Loc.Set
    /// switches the language the next read returns the other page.
    /// </summary>
    public static string HowTo => Loc.Ja
        ? "https://code.example/RennoBex/blob/main/docs/manual.ja.md"
        : "https://code.example/RennoBex/blob/main/docs/manual.en.md";

    public static string News => "https://code.example/RennoBex/releases";

    public static string Support => "https://code.example/RennoBex/issues";

    public static string RepoHome => Loc.Ja
        ? Repo
        : "https://code.example/RennoBex/blob/main/README.en.md";

    public static string Profile => Loc.Ja
        ? "https://code.example/developer"
        : "https://code.example/developer/developer/blob/main/README.en.md";

    public static string LicenseFile => Loc.Ja
        ? "https://code.example/RennoBex/blob/main/LICENSEjp.txt"
        : "https://code.example/RennoBex/blob/main/LICENSE";

    /// <summary>Opens the page in the system browser; failures are ignored.</summary>
    public static void Open(string url)
    {
        try
        {
            // macOS uses open, Windows uses shell execute so the default browser handles the
            // address, and every other system uses xdg-open. Only the two caught exception types
            // are silenced, and any other exception reaches the caller.
            if (OperatingSystem.IsMacOS())
                Process.Start("open", url);
            else if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else
                Process.Start("xdg-open", url);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
