/// <summary>
/// Turns on visual styles and the newer GDI+-based text rendering default before any window is
/// created.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initializes application configuration.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
