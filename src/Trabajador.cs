/*
 * Runs a background loop that sends a heartbeat, applies the linking and identity the reply
 * carries, and acts on the scan request the reply may assign. Each sheet, from the scanner or from
 * the watched folder, is read with the request's template, numbered, queued in Cola and sent at
 * once; the queue is also flushed after every successful heartbeat. Failed turns back off from 5
 * to 60 seconds, and status changes go out through Cambio from the loop's thread. Iniciar starts
 * the loop, Detener cancels it and waits briefly, and Dispose does that and releases the token
 * source.
 */
using System.Text.Json;

namespace Apex.Agente;

/// <summary>
/// Lo que el agente dice de sí en este momento: si está vinculado, si está en línea y un
/// título con su detalle. El icono y el texto de la ventana se mueven con esto.
/// </summary>
public sealed record EstadoAgente(bool Vinculado, bool EnLinea, string Titulo, string Detalle);

/// <summary>
/// Aquí se desarrolla lo principal. Da vueltas para avisarle al servidor que está, toma el pedido
/// de escaneo que este le asigna y manda lo que lee de cada hoja, venga del escáner o de la
/// carpeta vigilada.
/// </summary>
public sealed class Trabajador : IDisposable
{
    private readonly Config config;
    private readonly Api api;
    private readonly Escaner escaner;
    /// <summary>
    /// Sheets read but not yet sent; Ocupado counts them.
    /// </summary>
    private readonly Cola cola = new();

    /// <summary>
    /// Heartbeat interval in seconds when the reply has no usable espera.
    /// </summary>
    private const int EsperaPorOmision = 3;

    private CancellationTokenSource? cts;
    private Task? tarea;
    /// <summary>
    /// MinValue keeps Ocupado false until a request is seen.
    /// </summary>
    private DateTime ultimoPedido = DateTime.MinValue;
    /// <summary>
    /// Only used to log each request once.
    /// </summary>
    private long pedidoActual;
    /// <summary>
    /// Refreshed by every successful heartbeat; 0 sends no originals.
    /// </summary>
    private int auditarCada;
    /// <summary>
    /// Counts sheets across requests since start, so audit sampling carries over from one request
    /// to the next.
    /// </summary>
    private long hojasLeidas;
    private string? plantilla;
    private long? plantillaDePedido;

    /// <summary>
    /// Cuántos fallos seguidos lleva. Crece la espera poco a poco cuando ya son varios y
    /// reinicia con un éxito: cuando el servidor está arriba, la espera no debe alargarse
    /// por problemas de antes.
    /// </summary>
    private int fallosSeguidos;

    /// <summary>
    /// Si atendió un pedido hace menos de un minuto o tiene hojas por enviar.
    /// </summary>
    public bool Ocupado => (DateTime.Now - ultimoPedido).TotalSeconds < 60 || cola.Cuantas > 0;

    /// <summary>
    /// Raised on the loop's background thread; handlers that touch controls must marshal to the UI
    /// thread.
    /// </summary>
    public event Action<EstadoAgente>? Cambio;

    public Cola Cola => cola;

    public Escaner Escaner => escaner;

    public Trabajador(Config config, Api api, Escaner escaner)
    {
        this.config = config;
        this.api = api;
        this.escaner = escaner;
        cola.Enviada += (p, estado, mat, det) =>
            Registro.Info($"{p.Nombre} → {estado}" +
                          (mat != null ? $" · matrícula {mat}" : "") +
                          (det != null ? $" · {det}" : ""));
    }

    public void Iniciar()
    {
        // Does nothing while the loop runs; after Detener it creates a fresh token source and
        // loop.
        if (tarea is { IsCompleted: false }) return;
        cts = new CancellationTokenSource();
        var token = cts.Token;
        tarea = Task.Run(() => Ciclo(token));
    }

    public void Detener()
    {
        cts?.Cancel();
        // Waits at most three seconds, swallows any task exception and clears tarea so Iniciar can
        // start again.
        try { tarea?.Wait(3000); } catch { }
        tarea = null;
    }

    private async Task Ciclo(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var codigo = config.Codigo;
                var r = await api.Latido(DatosLatido());
                var json = r.Json;

                if (!r.Ok)
                {
                    // No cuenta como éxito: si lo fuera, este fallo reiniciaría el conteo y cada
                    // reintento se haría a los mismos 5 segundos, como si todo anduviera bien.
                    var s = Reintento();
                    Avisar(true, false, "Sin acceso de escritura", r.Error ?? "");
                    await Esperar(s * 1000, ct);
                    // Skips the flush below, so queued sheets wait for a heartbeat that succeeds.
                    continue;
                }

                fallosSeguidos = 0;
                // For example, espera 0 becomes 1, 500 becomes 120, and a missing one gives 3.
                var espera = Segundos(json, EsperaPorOmision);
                auditarCada = json.TryGetProperty("auditar", out var au) && au.ValueKind == JsonValueKind.Number ? au.GetInt32() : 0;

                if (!json.TryGetProperty("vinculado", out var vinculado) || vinculado.ValueKind != JsonValueKind.True)
                {
                    // The server is the source of truth on linking: an unlinked reply wipes the
                    // local identity and saves it, unless the window linked while this heartbeat was under way.
                    if (config.Codigo == codigo)
                    {
                        config.Codigo = ""; config.Nombre = ""; config.Email = ""; config.Horario = null; config.Guardar();
                    }
                    Avisar(false, false, "No estás vinculado",
                        "Abre Califícame con tu correo en «Conectar esta computadora».");
                }
                else
                {
                    // A missing nombre, email or horario throws and the turn counts as a failure;
                    // a JSON null keeps the stored value.
                    config.Nombre = json.GetProperty("nombre").GetString() ?? config.Nombre;
                    config.Email = json.GetProperty("email").GetString() ?? config.Email;
                    var hr = json.GetProperty("horario");
                    // A blank horario is stored as null.
                    config.Horario = string.IsNullOrWhiteSpace(hr.GetString()) ? null : hr.GetString();
                    config.Guardar();

                    // No pedido, or one that is not an object such as JSON null, shows the idle
                    // status.
                    if (!json.TryGetProperty("pedido", out var pedido) || pedido.ValueKind != JsonValueKind.Object)
                        Avisar(true, true, $"En línea — {config.Nombre}", config.EscanerNombre != null ? $"Escáner: {config.EscanerNombre}" : "Sin escáner elegido aún.");
                    else
                    {
                        // Stamped before attending so Ocupado stays true for a minute after the
                        // last request.
                        ultimoPedido = DateTime.Now;
                        await Atender(pedido, ct);
                    }
                }

                // Runs on every successful turn, so sheets left from earlier failures still go
                // out.
                await cola.Enviar(api);
                await Esperar(espera * 1000, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // Any other error, such as a malformed reply, backs off like a refused heartbeat.
                var s = Reintento();
                Avisar(true, false, "Sin comunicación con Califícame",
                    $"Reintenta en {s} seg. ({e.Message})");
                Registro.Error("Ciclo del trabajador", e);
                await Esperar(s * 1000, ct);
            }
        }
    }

    /// <summary>La espera que le pidió el servidor en los datos, acotada entre 1 y 120 segundos.</summary>
    private static int Segundos(JsonElement json, int omision) =>
        json.ValueKind == JsonValueKind.Object &&
        json.TryGetProperty("espera", out var p) && p.ValueKind == JsonValueKind.Number
            ? Math.Clamp(p.GetInt32(), 1, 120)
            : omision;

    private int Reintento()
    {
        fallosSeguidos++;
        // Doubles per consecutive failure and caps at 60: failures 1 to 5 give 5, 10, 20, 40 and
        // 80 clamped to 60.
        return Math.Min(60, 5 * (1 << Math.Min(fallosSeguidos - 1, 4)));
    }

    /// <summary>
    /// Qué se manda en cada latido: versiones, sistema, el escáner elegido, los que se ven
    /// (hasta 20) y la carpeta vigilada.
    /// </summary>
    private object DatosLatido() => new
    {
        version = Api.Version,
        lector = Lector.Version,
        sistema = Api.Sistema(),
        escaner_nombre = config.EscanerNombre,
        escaner_tipo = config.EscanerNombre != null ? config.Tipo : null,
        escaneres = escaner.Vistos.Select(d => new { nombre = d.Nombre, driver = d.Driver.ToString(), marca = (string?)null })
                                  .Take(20).ToArray(),
        carpeta = string.IsNullOrWhiteSpace(config.Carpeta) ? null : config.Carpeta,
    };

    private async Task Atender(JsonElement p, CancellationToken ct)
    {
        // These fields are required; a missing one throws and ends the turn in the loop's general
        // catch.
        var id = p.GetProperty("id").GetInt64();
        var estado = p.GetProperty("estado").GetString() ?? "";
        var fuente = p.GetProperty("fuente").GetString() ?? "escaner";
        var modo = p.GetProperty("modo").GetString() ?? "cristal";
        var siguiente = p.GetProperty("siguiente").GetInt64();
        var atendidas = p.GetProperty("atendidas").GetInt64();
        var hojas = p.GetProperty("hojas").GetInt32();
        var examen = p.TryGetProperty("examen", out var ex) && ex.ValueKind == JsonValueKind.Object
            ? ex.GetProperty("nombre").GetString() ?? ""
            : "";

        // The same request returns on every heartbeat, so only a new id is logged.
        if (id != pedidoActual)
        {
            pedidoActual = id;
            Registro.Info($"Pedido de escaneo: «{examen}» ({(fuente == "carpeta" ? "carpeta" : modo)})");
        }

        // A request being finished is confirmed as terminado without scanning.
        if (estado == "terminando")
        {
            await api.Estado(id, "terminado");
            Registro.Info("Terminado desde Califícame.");
            return;
        }

        // A new request is acknowledged and handled further in this same call.
        if (estado == "pendiente")
            await api.Estado(id, "recibido");

        // Without a template no sheet can be read, so the request is marked as an error.
        if (!CargarPlantilla(id, p))
        {
            await api.Estado(id, "error", "El examen no trae plantilla para leer.");
            return;
        }

        if (fuente == "carpeta")
        {
            Avisar(true, true, $"Vigilando la carpeta · «{examen}»", config.Carpeta ?? "");
            if (estado != "escaneando")
                await api.Estado(id, "escaneando");
            await RevisarCarpeta(id, hojas, ct);
            return;
        }

        // atendidas has reached siguiente, so nothing new was asked; the user is told how to ask
        // for more.
        if (atendidas >= siguiente)
        {
            Avisar(true, true, $"Escaneando «{examen}»",
                   modo == "cristal"
                       ? "Pon la siguiente hoja en el cristal y pica «Escanear siguiente hoja» en Califícame."
                       : "Alimentador vacío. Carga más hojas y pica «Escanear más», o Terminar.");
            // Reported only when the state changes, not on every heartbeat.
            if (estado != "esperando")
                await api.Estado(id, "esperando", null, atendidas);
            return;
        }

        var disp = await escaner.Elegido(config);
        if (disp == null)
        {
            var msg = config.EscanerNombre == null
                ? "No hay escáner elegido en el agente."
                : $"No se encontró «{config.EscanerNombre}». ¿Está prendido y conectado?";
            Registro.Error(msg);
            // Passes siguiente, not atendidas, as the count.
            await api.Estado(id, "esperando", msg, siguiente);
            return;
        }

        await api.Estado(id, "escaneando", null, atendidas);
        Avisar(true, true, $"Escaneando «{examen}»", disp.Nombre + " · " + (modo == "cristal" ? "cristal" : "alimentador"));

        // When opciones is absent, o is a default element; the ValueKind check below keeps the dpi
        // lookup off it.
        var doble = p.TryGetProperty("opciones", out var o) && o.ValueKind == JsonValueKind.Object &&
                    o.TryGetProperty("ambas_caras", out var ac) && ac.ValueKind == JsonValueKind.True;
        var dpi = o.ValueKind == JsonValueKind.Object && o.TryGetProperty("dpi", out var d) && d.ValueKind == JsonValueKind.Number
            ? d.GetInt32()
            : config.Dpi;

        int salieron = 0;
        // Numbering continues after the sheets the server has plus those still queued: with hojas
        // 10 and 2 queued, the first sheet here is Hoja 13.
        var base_ = hojas + cola.DelPedido(id);
        string? problema = null;
        try
        {
            await foreach (var ruta in escaner.Escanear(disp, modo, dpi, doble, ct))
            {
                salieron++;
                var numero = base_ + salieron;
                Procesar(id, ruta, "Hoja " + numero, numero);
                await cola.Enviar(api);
                TryDelete(ruta);

                // Si el docente pidió terminar desde Califícame, no se siguen sacando hojas.
                var s = await api.Pedido(id);
                // A failed status query keeps scanning; only terminando stops it.
                if (s.Ok && s.Json.GetProperty("pedido").GetProperty("estado").GetString() == "terminando")
                    break;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The filter lets cancellation through to the loop, which ends; other scanner errors
            // become a message for the user.
            problema = Explicar(e);
            Registro.Error("Escáner: " + problema, e);
        }

        if (salieron == 0 && problema == null)
            problema = modo == "cristal" ? "El escáner no devolvió ninguna hoja." : "No hay hojas en el alimentador.";

        // Reached whether sheets came out or not; cancellation leaves before this.
        await api.Estado(id, "esperando", problema, siguiente);
    }

    private async Task RevisarCarpeta(long pedido, int hojas, CancellationToken ct)
    {
        var dir = config.Carpeta;

        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            // The error is reported with the state still escaneando.
            await api.Estado(pedido, "escaneando", "La carpeta vigilada no existe: " + dir);
            return;
        }

        // Only top-level images are listed, so files moved into procesadas are not listed again;
        // the 20 oldest by creation time are taken per pass.
        var archivos = Directory.GetFiles(dir)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .OrderBy(File.GetCreationTimeUtc)
            .Take(20)
            .ToList();

        var base_ = hojas + cola.DelPedido(pedido);
        var revisadas = 0;
        foreach (var p in archivos)
        {
            ct.ThrowIfCancellationRequested();
            // Unfinished files wait for a later pass; revisadas counts only sheets read, so
            // numbers have no gaps.
            if (Terminado(p))
            {
                revisadas++;
                var orden = base_ + revisadas;
                Procesar(pedido, p, Path.GetFileName(p), orden);
                // Moved only after Procesar has read it from its original path.
                Mover(p, dir);
                await cola.Enviar(api);
            }
        }
    }

    private void Procesar(long pedido, string ruta, string nombre, int numero)
    {
        Lectura lectura = Lector.Leer(ruta, plantilla);
        Registro.Info($"{nombre}: {lectura.Resumen}");

        // With auditarCada 5, sheets 1, 6, 11 and so on send their original; comparing with 1 %
        // auditarCada makes 1 send every sheet.
        hojasLeidas++;
        // De una de cada «auditarCada» hojas leídas se manda también el original.
        bool auditar = auditarCada > 0 && lectura.Jpg != null && hojasLeidas % auditarCada == 1 % auditarCada;
        string? original = auditar
            ? (Path.GetExtension(ruta).Equals(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg")
            : null;

        // Each sheet gets a fresh 32-hex-digit Uid; the reader's JPG and, when audited, the
        // original file's bytes are queued with it.
        cola.Agregar(new Pendiente
        {
            Uid = Guid.NewGuid().ToString("N"),
            Pedido = pedido,
            Numero = numero,
            Nombre = nombre,
            Lectura = lectura.Json,
            Original = original
        }, lectura.Jpg, auditar ? File.ReadAllBytes(ruta) : null);
    }

    /// <summary>La plantilla va en cada pedido, pero casi nunca cambia: se toma solo cuando es la de otro.</summary>
    private bool CargarPlantilla(long pedido, JsonElement p)
    {
        // The cache serves only the same request; a new request replaces it whenever it carries a
        // template.
        if (plantillaDePedido == pedido && plantilla != null) return true;
        if (!p.TryGetProperty("plantilla", out var pl) || pl.ValueKind != JsonValueKind.Object) return false;
        plantilla = pl.GetRawText();
        plantillaDePedido = pedido;
        return true;
    }

    /// <summary>Un archivo que todavía se está copiando no se lee entero.</summary>
    private static bool Terminado(string archivo)
    {
        try
        {
            // Empty files, or ones written less than a second ago, are taken as still being
            // copied.
            if (new FileInfo(archivo).Length == 0) return false;
            if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(archivo)).TotalSeconds < 1) return false;
            // The exclusive open fails with an IOException while another process holds the file; a
            // vanished file fails the same way.
            using var x = File.Open(archivo, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static void Mover(string archivo, string dir)
    {
        try
        {
            var cajon = Path.Combine(dir, "procesadas", DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(cajon);
            var destino = Path.Combine(cajon, Path.GetFileName(archivo));
            // On a name clash the tick count is appended before the extension.
            if (File.Exists(destino))
                destino = Path.Combine(cajon,
                    Path.GetFileNameWithoutExtension(archivo) + "-" + DateTime.Now.Ticks + Path.GetExtension(archivo));
            File.Move(archivo, destino);
        }
        catch (Exception e) { Registro.Error("No se pudo mover " + archivo, e); }
    }

    private static string Explicar(Exception e)
    {
        // Matches on the type name only, and the first match wins; anything else shows the
        // exception's message.
        var t = e.GetType().Name;
        if (t.Contains("NoPages") || t.Contains("FeederEmpty")) return "No hay hojas en el alimentador.";
        if (t.Contains("Offline") || t.Contains("NotFound")) return "El escáner no responde. ¿Está prendido y conectado?";
        if (t.Contains("Busy")) return "El escáner está ocupado con otro programa.";
        if (t.Contains("PaperJam") || t.Contains("Jam")) return "Se atoró el papel.";
        if (t.Contains("CoverOpen")) return "La tapa del escáner está abierta.";
        return e.Message;
    }

    /// <summary>
    /// The sheet is already queued, so a failed delete is ignored.
    /// </summary>
    private static void TryDelete(string f) { try { File.Delete(f); } catch { } }

    private void Avisar(bool vinculado, bool enLinea, string titulo, string detalle) =>
        Cambio?.Invoke(new EstadoAgente(vinculado, enLinea, titulo, detalle));

    private static async Task Esperar(int ms, CancellationToken ct)
    {
        // Cancellation just ends the wait; the while condition then stops the loop.
        try { await Task.Delay(ms, ct); } catch (OperationCanceledException) { /* se cierra */ }
    }

    public void Dispose()
    {
        Detener();
        cts?.Dispose();
    }
}
