/*
 * Runs Trabajador end to end against the simulated server. Arrancar links a fresh code, points
 * Config at the scanner found, prepares the engine and starts the worker. Each test then drives a
 * request as the teacher would and polls it until the sheets, state or detail match. The tests
 * cover the heartbeat and unlinking, glass and feeder scanning, audit originals and the watched
 * folder.
 */
using System.Text.Json.Nodes;

namespace Apex.Agente.Pruebas;

/// <summary>
/// Los trabajos del agente de punta a punta: Trabajador, Api, Cola, Lector y Escaner juntos como
/// los junta Contexto, contra el servidor simulado.
/// </summary>
public sealed class TrabajadorPruebas : Prueba
{
    private readonly Config config = new();
    private Api? api;
    private Escaner? escaner;
    private Trabajador? trabajador;

    private async Task Arrancar(string? carpeta = null)
    {
        config.Servidor = Url;
        config.Carpeta = carpeta;
        config.Codigo = await CodigoNuevo();
        api = new Api(config);
        Assert.True((await api.Vincular(config.Codigo)).Ok);
        escaner = new Escaner();
        // If several scanners are found, the last one wins; each test loads at most one folder.
        foreach (var d in await escaner.Buscar())
        {
            config.EscanerId = d.Id;
            config.EscanerDriver = d.Driver.ToString();
            config.EscanerNombre = d.Nombre;
        }
        Lector.Preparar();
        trabajador = new Trabajador(config, api, escaner);
        trabajador.Iniciar();
    }

    /// <summary>
    /// True once the request has exactly n sheets and the given state.
    /// </summary>
    private static bool Hojas(JsonNode p, int n, string estado) =>
        p["hojas"]!.AsArray().Count == n && (string?)p["estado"] == estado;

    [Fact]
    public async Task ElLatidoDiceQuienEsYUnServidorSinElVinculoLoDesvincula()
    {
        IniciarServidor();
        await Arrancar();
        JsonNode? latido = null;
        // The first agent's heartbeat carries the agent and engine versions.
        await Esperar(async () => (latido = (await Docente("/docente/agentes"))[0]?["latido"]) != null);
        Assert.Equal(Api.Version, (string?)latido!["version"]);
        Assert.StartsWith("apex-omr", (string?)latido["lector"]);

        // A restarted server has lost its links.
        DetenerServidor();
        IniciarServidor();
        // Once the heartbeat is refused, the worker saves Config as unlinked with an empty code.
        await Esperar(() => Task.FromResult(!Config.Cargar().Vinculado));
        Assert.Equal("", Config.Cargar().Codigo);
    }

    [Fact]
    public async Task ElCristalEscaneaUnaHojaPorSiguienteYTermina()
    {
        IniciarServidor();
        var cristal = Path.Combine(Escaneres, "Cristal");
        Hoja(cristal, "1.png");
        Hoja(cristal, "2.png");
        await Arrancar();
        var id = await NuevoPedido("escaner", "cristal");

        // The glass yields one sheet per request and leaves the second page in the folder until
        // siguiente.
        await Pedido(id, p => Hojas(p, 1, "esperando"));
        Assert.Single(Directory.GetFiles(cristal));
        await Docente($"/docente/pedidos/{id}/siguiente", new { });
        await Pedido(id, p => Hojas(p, 2, "esperando") && (long?)p["atendidas"] == 2);
        await Docente($"/docente/pedidos/{id}/terminar", new { });
        await Pedido(id, p => (string?)p["estado"] == "terminado");
    }

    [Fact]
    public async Task ElAlimentadorTomaTodasYAvisaCuandoEstaVacio()
    {
        IniciarServidor(auditar: 2);
        var alimentador = Path.Combine(Escaneres, "Alimentador");
        foreach (var n in new[] { "1.png", "2.png", "3.png" })
            Hoja(alimentador, n);
        await Arrancar();
        var id = await NuevoPedido("escaner", "alimentador");

        var p = await Pedido(id, p => Hojas(p, 3, "esperando"));
        // Originals of sheets 1, 3, … go for audit.
        Assert.Equal(new bool?[] { true, false, true }, p["hojas"]!.AsArray().Select(h => (bool?)h!["original"]));
        // Sheets are numbered in feed order.
        Assert.Equal(new long?[] { 1, 2, 3 }, p["hojas"]!.AsArray().Select(h => (long?)h!["numero"]));
        await Docente($"/docente/pedidos/{id}/siguiente", new { });
        // An empty feeder on siguiente shows up as the request's detail message.
        await Pedido(id, p => (string?)p["detalle"] == "No hay hojas en el alimentador.");
    }

    [Fact]
    public async Task LaCarpetaVigiladaLeeLoQueCaeYLoAparta()
    {
        IniciarServidor();
        var carpeta = Path.Combine(Raiz, "vigilada");
        var hoja = Hoja(carpeta, "alumno.png");
        // A file written within the last second counts as still being copied.
        File.SetLastWriteTimeUtc(hoja, DateTime.UtcNow.AddSeconds(-5));
        // Passing the folder makes the worker watch it for the carpeta request.
        await Arrancar(carpeta);
        var id = await NuevoPedido("carpeta", "alimentador");

        // A folder request stays escaneando after reading, and the file is moved under procesadas,
        // possibly into a subfolder.
        var p = await Pedido(id, p => Hojas(p, 1, "escaneando"));
        Assert.Equal("alumno.png", (string?)p["hojas"]![0]!["nombre"]);
        Assert.Single(Directory.GetFiles(Path.Combine(carpeta, "procesadas"), "alumno.png", SearchOption.AllDirectories));
    }

    /// <summary>
    /// The worker goes first, while the scanner and Api it uses are still alive; the base then
    /// stops the server.
    /// </summary>
    public override void Dispose()
    {
        trabajador?.Dispose();
        escaner?.Dispose();
        api?.Dispose();
        base.Dispose();
    }
}
