namespace Apex.Agente;

/// <summary>
/// Lo que en .NET 6 en adelante genera el compilador para Windows Forms; en net48 se escribe a mano.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
