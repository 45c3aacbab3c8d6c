using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Apex.Simulado;

// Config.Carpeta_Local, Lector's engine and the simulated scanners are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apex.Agente.Pruebas;

/// <summary>
/// Lo común a las pruebas: carpetas temporales en lugar de las del usuario (antes de que se toque
/// Config), el servidor simulado y lo que el docente hace en la web.
/// </summary>
public abstract class Prueba : IDisposable
{
    protected static readonly string Raiz = Path.Combine(Path.GetTempPath(), "calificame-pruebas-" + Guid.NewGuid().ToString("N"));
    protected static readonly string Escaneres = Path.Combine(Raiz, "escaneres");

    static Prueba()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Raiz, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Raiz, "movil"));
        Environment.SetEnvironmentVariable("ESCANERES_SIMULADOS", Escaneres);
        // Nothing in a test may reach the real server.
        Environment.SetEnvironmentVariable("CALIFICAME_SERVIDOR", "http://127.0.0.1:1");
        Directory.CreateDirectory(Raiz);
    }

    private readonly HttpClient http = new();
    private Servidor? servidor;
    protected readonly int Puerto;

    protected Prueba()
    {
        // Each test starts with no sheets queued and no scanner loaded.
        foreach (var d in new[] { Path.Combine(Config.Carpeta_Local, "cola"), Escaneres })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        var libre = new TcpListener(System.Net.IPAddress.Loopback, 0);
        libre.Start();
        Puerto = ((System.Net.IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
    }

    protected string Url => $"http://127.0.0.1:{Puerto}";

    protected void IniciarServidor(int auditar = 0) => servidor = new Servidor(Puerto, 1, auditar);

    protected void DetenerServidor()
    {
        servidor?.Dispose();
        servidor = null;
    }

    /// <summary>Lo que el docente hace en la web, como curl.</summary>
    protected async Task<JsonNode> Docente(string ruta, object? cuerpo = null)
    {
        var r = cuerpo == null
            ? await http.GetAsync(Url + ruta)
            : await http.PostAsync(Url + ruta, new StringContent(JsonSerializer.Serialize(cuerpo), Encoding.UTF8));
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
    }

    protected async Task<string> CodigoNuevo() =>
        (string)(await Docente("/docente/vincular", new { email = "ana@escuela.mx", nombre = "Ana" }))["codigo"]!;

    protected async Task<long> NuevoPedido(string fuente, string modo) =>
        (long)(await Docente("/docente/pedidos", new
        {
            email = "ana@escuela.mx", examen = "Parcial 1", fuente, modo,
            plantilla = new { preguntas = 10 }, opciones = new { ambas_caras = false, dpi = 150 }
        }))["id"]!;

    protected static async Task Esperar(Func<Task<bool>> condicion)
    {
        var fin = DateTime.Now.AddSeconds(40);
        while (!await condicion())
        {
            if (DateTime.Now > fin) throw new TimeoutException();
            await Task.Delay(200);
        }
    }

    /// <summary>Espera hasta que el pedido, visto por el docente, cumpla la condición.</summary>
    protected async Task<JsonNode> Pedido(long id, Func<JsonNode, bool> condicion)
    {
        JsonNode p = null!;
        await Esperar(async () => condicion(p = await Docente($"/docente/pedidos/{id}")));
        return p;
    }

    /// <summary>Una hoja en blanco, como la dejaría un escáner o quien copia a la carpeta.</summary>
    protected static string Hoja(string carpeta, string nombre)
    {
        Directory.CreateDirectory(carpeta);
        var ruta = Path.Combine(carpeta, nombre);
        using var imagen = new Bitmap(170, 220);
        using (var g = Graphics.FromImage(imagen)) g.Clear(Color.White);
        imagen.Save(ruta, ImageFormat.Png);
        return ruta;
    }

    public virtual void Dispose()
    {
        DetenerServidor();
        http.Dispose();
    }
}
