/*
 * Adds or removes a per-user Run registry value so Windows starts the current executable with
 * --minimizado at sign-in; any failure is only logged.
 */
using Microsoft.Win32;

namespace Apex.Agente;

/// <summary>Hacer que el agente arranque solo con Windows.</summary>
internal static class Inicio
{
    private const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Nombre = "Califícame";

    public static void Aplicar(bool si)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(Clave, true);
            if (run == null) return;
            // The path is quoted so spaces in it stay one argument.
            if (si) run.SetValue(Nombre, $"\"{Environment.ProcessPath}\" --minimizado");
            else run.DeleteValue(Nombre, false);
        }
        catch (Exception e)
        {
            Registro.Error("No se pudo configurar el inicio con Windows", e);
        }
    }
}
