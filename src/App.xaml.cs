/*
 * Sets VALLANEX_ANISETTE_SERVER to "experimental" at startup unless the process already holds a
 * non-blank value.
 */
using System.Windows;

namespace VallaNex;

public partial class App : Application
{
    public App()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(
            "VALLANEX_ANISETTE_SERVER")))
        {
            Environment.SetEnvironmentVariable(
                "VALLANEX_ANISETTE_SERVER", "experimental");
        }
    }
}
