/*
 * The start-up configuration that the .NET Windows Forms template generates; net48 has no source
 * generator for it, so it is written here with the parts net48 has.
 */
namespace PowerLogViewer;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
