using System.Text.Json;

namespace Apex.Agente;

/// <summary>Una hoja leída que espera subir a Califícame.</summary>
public sealed class Pendiente
{
    public string Uid { get; init; } = "";
    public long Pedido { get; init; }
    public int Numero { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>El JSON del motor, tal como vino.</summary>
    public string Lectura { get; init; } = "";
    /// <summary>".jpg" o ".png" cuando el original va para auditoría; si no, null.</summary>
    public string? Original { get; init; }
}

/// <summary>
/// Las hojas por subir, cada una guardada en la carpeta local (su JSON, el visor y el original) hasta
/// que el servidor la tiene: un reinicio o una conexión caída no pierden nada.
/// </summary>
public sealed class Cola
{
    private static readonly string Carpeta = Path.Combine(Config.Carpeta_Local, "cola");

    /// <summary>La ventana lee Cuantas desde su hilo mientras el trabajador agrega y envía.</summary>
    private readonly object candado = new();
    private readonly List<Pendiente> hojas;

    /// <summary>La hoja, el estado que dio el servidor (o "rechazada"), la matrícula y el detalle.</summary>
    public event Action<Pendiente, string, string?, string?>? Enviada;

    public Cola()
    {
        Directory.CreateDirectory(Carpeta);
        // Request ids and sheet numbers both grow with time, so this is the order they were read in.
        hojas = Directory.GetFiles(Carpeta, "*.json")
            .Select(f => JsonSerializer.Deserialize<Pendiente>(File.ReadAllText(f))!)
            .OrderBy(p => p.Pedido).ThenBy(p => p.Numero)
            .ToList();
    }

    public int Cuantas
    {
        get { lock (candado) return hojas.Count; }
    }

    /// <summary>Cuántas hojas de ese pedido esperan aquí todavía.</summary>
    public int DelPedido(long pedido)
    {
        lock (candado) return hojas.Count(h => h.Pedido == pedido);
    }

    public void Agregar(Pendiente p, byte[]? visor, byte[]? original)
    {
        if (visor != null) File.WriteAllBytes(Ruta(p, ".jpg"), visor);
        if (original != null) File.WriteAllBytes(Ruta(p, ".original" + p.Original), original);
        // The JSON goes last: a sheet on disk always has its images.
        File.WriteAllText(Ruta(p, ".json"), JsonSerializer.Serialize(p));
        lock (candado) hojas.Add(p);
    }

    /// <summary>
    /// Sube las hojas, la más vieja primero. Una conexión caída deja la hoja en la cola y sube la
    /// excepción; una respuesta de error la quita, porque repetirla no la arreglaría.
    /// </summary>
    public async Task Enviar(Api api)
    {
        while (true)
        {
            Pendiente? p;
            lock (candado) p = hojas.FirstOrDefault();
            if (p == null) return;

            var original = p.Original != null ? Leer(Ruta(p, ".original" + p.Original)) : null;
            var r = await api.Hoja(p, Leer(Ruta(p, ".jpg")), original);

            lock (candado) hojas.Remove(p);
            foreach (var f in Directory.GetFiles(Carpeta, p.Uid + ".*"))
                File.Delete(f);

            if (r.Ok)
                Enviada?.Invoke(p, Api.Texto(r.Json, "estado") ?? "", Api.Texto(r.Json, "matricula"), Api.Texto(r.Json, "detalle"));
            else
                Enviada?.Invoke(p, "rechazada", null, r.Error);
        }
    }

    private static string Ruta(Pendiente p, string final) => Path.Combine(Carpeta, p.Uid + final);

    private static byte[]? Leer(string ruta) => File.Exists(ruta) ? File.ReadAllBytes(ruta) : null;
}
