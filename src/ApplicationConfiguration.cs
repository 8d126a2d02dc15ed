namespace samane_send2;

/// <summary>
///  What the Windows Forms source generator gives .NET 6 and later, written out for .NET Framework 4.8.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
