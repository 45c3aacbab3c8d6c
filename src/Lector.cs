using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Apex.Agente;

/// <summary>
/// El motor de lectura (apex-omr.exe), un programa aparte que atiende
/// pedidos de una línea:
///   → {"imagen":ruta,"plantilla":{…},"escaneo":ruta,"calidad":n}
///   ← {"ok":true,"result":{matricula,…},"ms":n}
/// </summary>
public static class Lector
{
    private const string Programa = "apex-omr.exe";
    private const int CalidadJpg = 75;
    /// <summary>
    /// Si en este margen no hay respuesta, algo anda mal: mejor mostrarlo
    /// que dejar la ventana colgada.
    /// </summary>
    private static readonly TimeSpan TiempoMaximo = TimeSpan.FromSeconds(30);

    private static readonly JsonWriterOptions Opciones =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Guards proc. Requests and replies share one stdin/stdout pair, so only one request may be in
    /// flight.
    /// </summary>
    private static readonly object Candado = new();
    /// <summary>Lo que contestó el motor a --version.</summary>
    private static string version = "…";
    private static Process? proc;

    public static string Version => version;

    /// <summary>
    /// Pregunta la versión al motor y lo deja abierto.
    /// </summary>
    public static void Preparar()
    {
        try
        {
            var programa = RutaPrograma();
            if (programa is null)
            {
                version = "no encontrado";
                Registro.Error($"No se encontró el motor de lectura ({Programa}). Reinstala Califícame.");
                return;
            }

            using (var diag = Process.Start(Inicio(programa, "--version"))!)
            {
                // Read before WaitForExit so a full output pipe cannot block the child while we
                // wait for it.
                var linea = diag.StandardOutput.ReadLine()?.Trim();
                if (!diag.WaitForExit(10_000))
                    diag.Kill();
                if (!string.IsNullOrEmpty(linea))
                    version = linea;
            }

            lock (Candado)
                Abrir();
        }
        catch (Exception ex)
        {
            Registro.Error("No se pudo preparar el motor de lectura", ex);
        }
    }

    /// <summary>
    /// Lee una hoja con la plantilla ya producida. El motor deja junto al
    /// resultado la imagen para el visor.
    /// </summary>
    public static Lectura Leer(string rutaImagen, string plantillaJson)
    {
        var carpetaTmp = Path.Combine(Config.Carpeta_Local, "tmp");
        Directory.CreateDirectory(carpetaTmp);
        // A unique name per request means concurrent readings never share a preview file. finally
        // removes it whether or not the read succeeded.
        var visor = Path.Combine(carpetaTmp, Guid.NewGuid().ToString("N") + ".jpg");

        try
        {
            var linea = Pedido(rutaImagen, plantillaJson, visor);

            string? respuesta;
            lock (Candado)
                // Si el motor se había caído, se repite una vez sobre uno
                // recién abierto.
                respuesta = Pedir(linea) ?? Pedir(linea);

            if (respuesta is null)
                return Error("No se pudo usar el motor de lectura en este equipo. Reinicia Califícame.");

            using var doc = JsonDocument.Parse(respuesta);
            var raiz = doc.RootElement;
            if (!(raiz.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            {
                var det = raiz.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() : null;
                return new Lectura(respuesta, null, det ?? "No se pudo leer.");
            }

            // The preview is read into memory before finally deletes the file.
            var jpg = File.Exists(visor) ? File.ReadAllBytes(visor) : null;
            if (jpg is null)
                return Error("El motor no dejó la imagen del visor.");

            var matricula = "—";
            // Missing or non-string matricula falls back to "—"; a missing ms field shows 0.
            if (raiz.TryGetProperty("result", out var res) &&
                res.TryGetProperty("matricula", out var mat) && mat.ValueKind == JsonValueKind.String)
                matricula = mat.GetString() ?? "—";
            var ms = raiz.TryGetProperty("ms", out var msEl) && msEl.ValueKind == JsonValueKind.Number
                ? msEl.GetInt32() : 0;

            return new Lectura(respuesta, jpg, $"matrícula {matricula} · {ms} ms");
        }
        catch (Exception ex)
        {
            Registro.Error("Motor de lectura", ex);
            return Error("No se pudo leer: " + ex.Message);
        }
        finally
        {
            try { File.Delete(visor); } catch { }
        }
    }

    /// <summary>Cierra el motor con la app.</summary>
    public static void Cerrar()
    {
        lock (Candado)
            CerrarProc();
    }

    /// <summary>
    /// Envía un pedido y espera su respuesta. Si el motor ya no contesta
    /// (murió, o una hoja tardó demasiado) lo reinicia: nunca deja colgada
    /// la ventana. Va dentro del candado.
    /// </summary>
    private static string? Pedir(string linea)
    {
        if (!Abrir())
            return null;
        try
        {
            // Exactly one line is sent and one line is expected back. The request must not contain
            // raw newlines, which Utf8JsonWriter guarantees without indentation.
            proc!.StandardInput.WriteLine(linea);
            proc.StandardInput.Flush();
            var tarea = proc.StandardOutput.ReadLineAsync();
            // Blocking wait with a timeout. On timeout the process is killed, so the pending read
            // cannot later pair a stale reply with the next request.
            if (!tarea.Wait(TiempoMaximo))
            {
                Registro.Error($"El motor de lectura tardó más de {TiempoMaximo.TotalSeconds} s; se reinicia.");
                CerrarProc();
                return null;
            }
            var respuesta = tarea.Result;
            // A null or empty line means the engine closed its stdout, typically because it died.
            if (string.IsNullOrWhiteSpace(respuesta))
            {
                Registro.Error("El motor de lectura se cerró; se vuelve a abrir.");
                CerrarProc();
                return null;
            }
            return respuesta;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or AggregateException)
        {
            Registro.Error("El motor de lectura no respondió; se vuelve a abrir", ex);
            CerrarProc();
            return null;
        }
    }

    private static bool Abrir()
    {
        // A live process is reused. A dead one is disposed before a new one is started.
        if (proc is { HasExited: false })
            return true;
        CerrarProc();
        var programa = RutaPrograma();
        if (programa is null)
            return false;
        try
        {
            var p = Process.Start(Inicio(programa, "--servidor"));
            if (p is null)
                return false;
            p.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    Registro.Info("motor: " + e.Data);
            };
            // stderr is drained asynchronously so the child never blocks on a full error pipe
            // while we only read stdout.
            p.BeginErrorReadLine();
            proc = p;
            return true;
        }
        catch (Exception ex)
        {
            Registro.Error("No se pudo abrir el motor de lectura", ex);
            return false;
        }
    }

    private static void CerrarProc()
    {
        var p = proc;
        // proc is cleared first, so even if shutdown throws, the next Abrir starts a new process.
        proc = null;
        if (p is null) return;
        try
        {
            if (!p.HasExited)
            {
                // Closing stdin signals end of input for a graceful exit. The engine gets 2 s,
                // after which its whole tree is killed.
                try { p.StandardInput.Close(); } catch { }
                if (!p.WaitForExit(2000))
                    p.Kill(entireProcessTree: true);
            }
        }
        catch { }
        finally
        {
            p.Dispose();
        }
    }

    private static ProcessStartInfo Inicio(string ruta, string argumento) => new(ruta, argumento)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
#if NET
        StandardInputEncoding = new UTF8Encoding(false),
#endif
        StandardOutputEncoding = new UTF8Encoding(false),
        StandardErrorEncoding = new UTF8Encoding(false),
        WorkingDirectory = AppContext.BaseDirectory
    };

    /// <summary>
    /// Junto al ejecutable del agente; si no, la ruta de CALIFICAME_MOTOR.
    /// </summary>
    private static string? RutaPrograma()
    {
        var ruta = Path.Combine(AppContext.BaseDirectory, Programa);
        if (File.Exists(ruta))
            return ruta;
        var env = Environment.GetEnvironmentVariable("CALIFICAME_MOTOR");
        return !string.IsNullOrWhiteSpace(env) && File.Exists(env) ? env : null;
    }

    private static string Pedido(string imagen, string plantillaJson, string visor)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Opciones))
        {
            w.WriteStartObject();
            w.WriteString("imagen", imagen);
            w.WritePropertyName("plantilla");
            // La plantilla se reescribe tal cual vino, sin cambios.
            using (var pj = JsonDocument.Parse(plantillaJson))
                pj.RootElement.WriteTo(w);
            w.WriteString("escaneo", visor);
            w.WriteNumber("calidad", CalidadJpg);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Una lectura fallida, con el mismo formato que la del motor.</summary>
    private static Lectura Error(string mensaje, bool lectura = false)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Opciones))
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", false);
            w.WriteBoolean("lectura", lectura);
            w.WriteString("error", mensaje);
            w.WriteEndObject();
        }
        return new Lectura(Encoding.UTF8.GetString(ms.ToArray()), null, mensaje);
    }
}
