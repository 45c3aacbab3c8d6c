/*
 * Checks that Cola keeps sheets on disk while the server is unreachable. It then sends them
 * ordered by request and sheet number, reports each outcome through Enviada, and drops the one the
 * server rejects.
 */
namespace Apex.Agente.Pruebas;

public sealed class ColaPruebas : Prueba
{
    [Fact]
    public async Task LaColaSobreviveSinConexionYEnviaEnOrdenYQuitaLaRechazada()
    {
        IniciarServidor();
        var config = new Config { Servidor = "http://127.0.0.1:1", Codigo = await CodigoNuevo() };
        using var api = new Api(config);
        var id = await NuevoPedido("escaner", "alimentador");
        var cola = new Cola();
        cola.Agregar(new Pendiente { Uid = "b", Pedido = id, Numero = 2, Nombre = "Hoja 2", Lectura = "{}", Original = ".png" }, [1], [2]);
        // Request id + 1 was never created, so the server refuses this sheet.
        cola.Agregar(new Pendiente { Uid = "x", Pedido = id + 1, Numero = 1, Nombre = "De nadie", Lectura = "{}" }, null, null);
        cola.Agregar(new Pendiente { Uid = "a", Pedido = id, Numero = 1, Nombre = "Hoja 1", Lectura = "{}" }, [1], null);

        // Nobody listens at port 1: the sheets stay queued.
        await Assert.ThrowsAnyAsync<Exception>(() => cola.Enviar(api));
        Assert.Equal(3, cola.Cuantas);

        // Api keeps this same Config, so changing Servidor here redirects its later calls.
        config.Servidor = Url;
        Assert.True((await api.Vincular(config.Codigo)).Ok);
        // A fresh Cola finds the three sheets left queued by the first one, so the queue outlives
        // the object.
        var otra = new Cola();
        var enviadas = new List<string>();
        otra.Enviada += (p, estado, _, _) => enviadas.Add($"{p.Nombre} {estado}");
        await otra.Enviar(api);

        // The order differs from the order of Agregar: sheets come out by request, then by Numero.
        Assert.Equal(new[] { "Hoja 1 recibida", "Hoja 2 recibida", "De nadie rechazada" }, enviadas);
        Assert.Equal(0, otra.Cuantas);
        Assert.Equal(0, new Cola().Cuantas);
        var hojas = (await Docente($"/docente/pedidos/{id}"))["hojas"]!.AsArray();
        // Only Hoja 2 was queued with an original.
        Assert.Equal(new bool?[] { false, true }, hojas.Select(h => (bool?)h!["original"]));
    }
}
