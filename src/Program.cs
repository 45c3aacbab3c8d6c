/*
 * Runs the Velopack hook, migrates folders, allows one copy per session through a named mutex,
 * logs unhandled errors, then runs Contexto, minimized with --minimizado.
 */
using Velopack;

namespace Apex.Agente;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Runs first so Velopack's install and uninstall hooks are handled before the app starts.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Inicio.Aplicar(false))
            .Run();

        Config.MigrarCarpetas();
        // Solo una copia por sesión.
        using var copia = new Mutex(true, @"Local\Calificame", out var primera);
        // The mutex stays held until Main returns, so a second copy finds it owned and stops here.
        if (!primera)
        {
            MessageBox.Show(
                "Califícame ya está abierto: búscalo en el área de notificación de Windows.",
                "Califícame", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) => Registro.Error("Error inesperado", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Registro.Error("Error inesperado", e.ExceptionObject as Exception);

        Application.Run(new Contexto(args.Contains("--minimizado")));
    }
}
