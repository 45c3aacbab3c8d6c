namespace Apex.Agente;

/// <summary>
/// Registros del agente: a un archivo en la carpeta local y al avisador de la ventana.
/// </summary>
public static class Registro
{
    private static readonly object Candado = new();
    private static readonly string Archivo = Path.Combine(Config.Carpeta_Local, "agente.log");

    public static event Action<string>? Nueva;

    public static void Info(string mensaje) => Escribir(mensaje);

    public static void Error(string mensaje, Exception? e = null) =>
        Escribir("ERROR: " + mensaje + (e != null ? $" ({e.GetType().Name}: {e.Message})" : ""));

    private static void Escribir(string mensaje)
    {
        var linea = DateTime.Now.ToString("HH:mm:ss") + " · " + mensaje;

        // The lock covers the size check, the move and the append, so two threads cannot rotate or
        // interleave at once.
        lock (Candado)
        {
            try
            {
                Directory.CreateDirectory(Config.Carpeta_Local);
                // El registro no debe crecer para siempre: pasados dos megas se aparta a «.1».
                var viejo = new FileInfo(Archivo);
                // Only one older generation is kept: each rollover overwrites the previous «.1».
                if (viejo.Exists && viejo.Length > 2_000_000)
                    File.Move(Archivo, Archivo + ".1", true);
                File.AppendAllText(Archivo,
                    DateTime.Now.ToString("yyyy-MM-dd ") + linea + Environment.NewLine);
            }
            catch
            {
                // registrar nunca debe hacer fallar al agente
            }
        }

        // Raised outside the lock, and even when the file write failed, so a slow subscriber never
        // blocks other writers.
        Nueva?.Invoke(linea);
    }
}
