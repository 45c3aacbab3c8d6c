// Stand-in for the Califícame server, which cannot be had here: an HttpListener on 127.0.0.1 that
// keeps everything in memory. It answers the agent's calls (/api/agente/…) and the teacher's side
// that the web app has (/docente/…), which curl drives here. See README.md.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Apex.Simulado;

public sealed class Servidor : IDisposable
{
    private sealed class Agente(string email, string nombre)
    {
        public string Email => email;
        public string Nombre => nombre;
        public bool Usado;
        public JsonNode? Latido;
    }

    private sealed class Pedido(long id, string email, JsonObject datos)
    {
        public long Id => id;
        public string Email => email;
        public string Estado = "pendiente";
        public long Siguiente = 1, Atendidas;
        public string? Detalle;
        public readonly List<JsonObject> Hojas = [];

        public JsonObject Json() => new()
        {
            ["id"] = id,
            ["estado"] = Estado,
            ["fuente"] = (string?)datos["fuente"] ?? "escaner",
            ["modo"] = (string?)datos["modo"] ?? "alimentador",
            ["siguiente"] = Siguiente,
            ["atendidas"] = Atendidas,
            ["hojas"] = Hojas.Count,
            ["examen"] = new JsonObject { ["nombre"] = (string?)datos["examen"] ?? "" },
            ["plantilla"] = datos["plantilla"]?.DeepClone(),
            ["opciones"] = datos["opciones"]?.DeepClone()
        };
    }

    private readonly HttpListener escucha = new();
    private readonly int espera, auditar;
    private readonly string? carpeta;
    /// <summary>Por código de vinculación: el docente que lo pidió y el agente que lo usa.</summary>
    private readonly Dictionary<string, Agente> agentes = [];
    private readonly List<Pedido> pedidos = [];
    private readonly Random azar = new();

    public Servidor(int puerto, int espera = 3, int auditar = 0, string? carpeta = null)
    {
        this.espera = espera;
        this.auditar = auditar;
        this.carpeta = carpeta;
        escucha.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        escucha.Start();
        // One request at a time, so the state needs no locks.
        new Thread(Escuchar) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        string? Opcion(string nombre) => args.SkipWhile(a => a != nombre).Skip(1).FirstOrDefault();
        var puerto = int.Parse(Opcion("--puerto") ?? "5080");
        using var servidor = new Servidor(puerto, int.Parse(Opcion("--espera") ?? "3"),
            int.Parse(Opcion("--auditar") ?? "0"), Opcion("--carpeta"));
        Console.WriteLine($"Servidor simulado de Califícame en http://127.0.0.1:{puerto}");
        Thread.Sleep(Timeout.Infinite);
    }

    private void Escuchar()
    {
        while (escucha.IsListening)
        {
            HttpListenerContext c;
            try { c = escucha.GetContext(); }
            catch (Exception) { return; }

            int estado;
            JsonNode? respuesta;
            try
            {
                var texto = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var codigo = (c.Request.Headers["Authorization"] ?? "").Replace("Bearer", "").Trim();
                (estado, respuesta) = Atender(c.Request.HttpMethod, c.Request.Url.AbsolutePath, codigo,
                    texto == "" ? [] : JsonNode.Parse(texto)!.AsObject());
            }
            catch (Exception e)
            {
                (estado, respuesta) = (400, Error(e.Message));
            }

            var bytes = Encoding.UTF8.GetBytes(respuesta?.ToJsonString() ?? "{}");
            try
            {
                c.Response.StatusCode = estado;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
            catch (Exception e) when (e is ObjectDisposedException or HttpListenerException or IOException)
            {
                // Mono's listener already answered it (a POST without Content-Length gets 411), or the
                // client left: the next request is still served.
            }
        }
    }

    private (int, JsonNode?) Atender(string metodo, string ruta, string codigo, JsonObject cuerpo)
    {
        var m = Regex.Match(ruta, @"^/(docente|api/agente)/pedidos/(\d+)(?:/(\w+))?$");
        var pedido = m.Success ? pedidos.FirstOrDefault(p => p.Id == long.Parse(m.Groups[2].Value)) : null;
        var accion = metodo + " " + (m.Success ? $"/{m.Groups[1].Value}/pedidos/{{id}}/{m.Groups[3].Value}".TrimEnd('/') : ruta);
        if (m.Success && pedido == null) return (404, Error("No existe ese pedido."));

        agentes.TryGetValue(codigo, out var agente);
        if (agente is { Usado: false }) agente = null;
        // An agent sees only its own teacher's requests.
        if (m.Success && m.Groups[1].Value == "api/agente" && pedido!.Email != agente?.Email)
            return (401, Error("Esta computadora no está vinculada a ese pedido."));

        switch (accion)
        {
            case "POST /docente/vincular":
                var nuevo = azar.Next(100000, 1000000).ToString();
                agentes[nuevo] = new Agente((string)cuerpo["email"]!, (string?)cuerpo["nombre"] ?? "");
                return (200, new JsonObject { ["codigo"] = nuevo });

            case "POST /docente/pedidos":
                var creado = new Pedido(pedidos.Count + 1, (string)cuerpo["email"]!, cuerpo);
                pedidos.Add(creado);
                return (200, new JsonObject { ["id"] = creado.Id });

            case "POST /docente/pedidos/{id}/siguiente":
                pedido!.Siguiente++;
                return (200, pedido.Json());

            case "POST /docente/pedidos/{id}/terminar":
                pedido!.Estado = "terminando";
                return (200, pedido.Json());

            case "GET /docente/pedidos/{id}":
                var visto = pedido!.Json();
                visto["detalle"] = pedido.Detalle;
                visto["hojas"] = new JsonArray(pedido.Hojas.Select(h => (JsonNode)h.DeepClone()).ToArray());
                return (200, visto);

            case "GET /docente/agentes":
                return (200, new JsonArray(agentes.Values.Where(a => a.Usado).Select(a => (JsonNode)new JsonObject
                    { ["nombre"] = a.Nombre, ["email"] = a.Email, ["latido"] = a.Latido?.DeepClone() }).ToArray()));

            case "POST /api/agente/vincular":
                // A link code is good once; after that it is the agent's credential.
                if (!agentes.TryGetValue((string?)cuerpo["codigo"] ?? "", out var porUsar) || porUsar.Usado)
                    return (404, Error("Ese código no existe o ya se usó. Pide uno nuevo en Califícame."));
                porUsar.Usado = true;
                return (200, new JsonObject { ["nombre"] = porUsar.Nombre, ["email"] = porUsar.Email, ["horario"] = null });

            case "POST /api/agente/latido":
                if (agente == null) return (200, new JsonObject { ["vinculado"] = false });
                cuerpo["hora"] = DateTime.Now.ToString("s");
                agente.Latido = cuerpo;
                var activo = pedidos.FirstOrDefault(p => p.Email == agente.Email && p.Estado is not ("terminado" or "error"));
                return (200, new JsonObject
                {
                    ["vinculado"] = true, ["nombre"] = agente.Nombre, ["email"] = agente.Email, ["horario"] = null,
                    ["espera"] = espera, ["auditar"] = auditar, ["pedido"] = activo?.Json()
                });

            case "GET /api/agente/pedidos/{id}":
                return (200, new JsonObject { ["pedido"] = pedido!.Json() });

            case "POST /api/agente/pedidos/{id}/estado":
                pedido!.Estado = (string)cuerpo["estado"]!;
                pedido.Detalle = (string?)cuerpo["detalle"];
                pedido.Atendidas = (long?)cuerpo["atendidas"] ?? pedido.Atendidas;
                return (200, new JsonObject());

            case "POST /api/agente/pedidos/{id}/hojas":
                return (200, Hoja(pedido!, cuerpo));
        }
        return (404, Error("No existe: " + metodo + " " + ruta));
    }

    /// <summary>Guarda la hoja una sola vez por uid, con la matrícula que trae la lectura.</summary>
    private JsonObject Hoja(Pedido pedido, JsonObject cuerpo)
    {
        var uid = (string)cuerpo["uid"]!;
        var antes = pedido.Hojas.FirstOrDefault(h => (string?)h["uid"] == uid);
        if (antes != null)
            return new JsonObject { ["estado"] = "repetida", ["matricula"] = antes["matricula"]?.DeepClone(), ["detalle"] = null };

        var lectura = JsonNode.Parse((string?)cuerpo["lectura"] ?? "null");
        var matricula = lectura?["result"]?["matricula"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        var numero = (int)cuerpo["numero"]!;
        var original = (string?)cuerpo["original"];
        if (carpeta != null)
        {
            var dir = Path.Combine(carpeta, "pedido-" + pedido.Id);
            Directory.CreateDirectory(dir);
            if ((string?)cuerpo["visor"] is { } visor)
                File.WriteAllBytes(Path.Combine(dir, $"hoja-{numero}.jpg"), Convert.FromBase64String(visor));
            if (original != null)
                File.WriteAllBytes(Path.Combine(dir, $"hoja-{numero}-original{(string?)cuerpo["original_ext"]}"),
                    Convert.FromBase64String(original));
        }

        pedido.Hojas.Add(new JsonObject
        {
            ["uid"] = uid, ["numero"] = numero, ["nombre"] = (string?)cuerpo["nombre"],
            ["matricula"] = matricula, ["original"] = original != null
        });
        return new JsonObject { ["estado"] = "recibida", ["matricula"] = matricula, ["detalle"] = null };
    }

    private static JsonObject Error(string mensaje) => new() { ["error"] = mensaje };

    public void Dispose() => escucha.Close();
}
