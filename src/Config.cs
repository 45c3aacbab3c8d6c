using System.Text.Json;
using System.Text.Json.Serialization;

namespace Apex.Agente;

/// <summary>
/// Lo que el agente recuerda entre arranques, en config.json de la carpeta local: el servidor, la
/// vinculación con el docente y lo que se eligió en la ventana.
/// </summary>
public sealed class Config
{
    public static readonly string Carpeta_Local = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calificame");

    private static readonly string Archivo = Path.Combine(Carpeta_Local, "config.json");

    /// <summary>El trabajador y la ventana guardan desde hilos distintos.</summary>
    private static readonly object Candado = new();

    private static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true };

    public string Servidor { get; set; } =
        Environment.GetEnvironmentVariable("CALIFICAME_SERVIDOR") ?? "https://calificame.mx";
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Horario { get; set; }
    public string? EscanerId { get; set; }
    public string? EscanerDriver { get; set; }
    public string? EscanerNombre { get; set; }
    public string? Carpeta { get; set; }
    /// <summary>"cristal" o "alimentador".</summary>
    public string Tipo { get; set; } = "alimentador";
    public int Dpi { get; set; } = 200;
    public bool IniciarConWindows { get; set; } = true;

    [JsonIgnore]
    public bool Vinculado => !string.IsNullOrEmpty(Codigo);

    /// <summary>
    /// Versiones anteriores guardaban en la carpeta móvil (ApplicationData); se lleva a la local si
    /// esta todavía no existe.
    /// </summary>
    public static void MigrarCarpetas()
    {
        var movil = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calificame");
        try
        {
            if (!Directory.Exists(movil) || Directory.Exists(Carpeta_Local)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Carpeta_Local)!);
            Directory.Move(movil, Carpeta_Local);
        }
        catch (Exception e)
        {
            Registro.Error("No se pudo mover la carpeta de datos", e);
        }
    }

    /// <summary>Un archivo que falta o no se puede leer da los valores de fábrica, y se escribe.</summary>
    public static Config Cargar()
    {
        try
        {
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(Archivo)) ?? new Config();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            if (File.Exists(Archivo)) Registro.Error("config.json no se pudo leer; se usan los valores de fábrica", e);
            var config = new Config();
            config.Guardar();
            return config;
        }
    }

    public void Guardar()
    {
        lock (Candado)
        {
            Directory.CreateDirectory(Carpeta_Local);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(this, Opciones));
        }
    }
}
