/*
 * Enables visual styles, GDI text rendering by default and system DPI awareness; call it before
 * creating any window.
 */
namespace ShapeMatchDemo;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
