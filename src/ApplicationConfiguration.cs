namespace SignagePlayerV2;

// The .NET SDK generates this class only for .NET 6+ Windows Forms projects; net48 needs its own.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
