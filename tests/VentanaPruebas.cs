/*
 * Drives Ventana directly, wired to a Config, Api and Trabajador. It checks that closing only
 * hides the window until Saliendo is set, and that linking rejects a blank code and saves a good
 * one.
 */
namespace Apex.Agente.Pruebas;

public sealed class VentanaPruebas : Prueba
{
    private readonly Config config = new();
    private readonly Api api;
    private readonly Escaner escaner = new();
    private readonly Trabajador trabajador;
    private readonly Ventana ventana;

    public VentanaPruebas()
    {
        api = new Api(config);
        trabajador = new Trabajador(config, api, escaner);
        ventana = new Ventana(config, api, trabajador);
    }

    /// <summary>
    /// Gathers the texts of all descendant controls, each before its own children; the root's own
    /// text is left out.
    /// </summary>
    private static IEnumerable<string> Textos(Control c) =>
        c.Controls.Cast<Control>().SelectMany(h => Textos(h).Prepend(h.Text));

    [Fact]
    public void CerrarLaEscondeEnLaBandejaHastaQueSeSale()
    {
        var avisos = 0;
        ventana.PrimeraVezEscondida += () => avisos++;
        ventana.Show();
        // The first close only hides the window; PrimeraVezEscondida fires once, not on later
        // hides.
        ventana.Close();
        Assert.False(ventana.Visible);
        ventana.Show();
        ventana.Close();
        Assert.False(ventana.IsDisposed);
        Assert.Equal(1, avisos);

        // With Saliendo set, closing really disposes the window.
        ventana.Saliendo = true;
        ventana.Close();
        Assert.True(ventana.IsDisposed);
    }

    /// <summary>Sin el bucle de mensajes, lo que espera la ventana nunca vuelve a su hilo.</summary>
    private static void Bombear(Task tarea)
    {
        // DoEvents runs the continuations posted to the window's thread; GetResult then rethrows
        // any failure.
        while (!tarea.IsCompleted)
            Application.DoEvents();
        tarea.GetAwaiter().GetResult();
    }

    [Fact]
    public void VincularConElCodigoVacioSoloAvisaYConUnoBuenoGuarda()
    {
        // A blank code only shows a hint; no server is running yet.
        Bombear(ventana.Vincular("  "));
        Assert.Contains("Escribe el código que te da Califícame.", Textos(ventana));

        IniciarServidor();
        config.Servidor = Url;
        var codigo = CodigoNuevo();
        Bombear(codigo);
        Bombear(ventana.Vincular(codigo.Result));
        // The link is saved to disk along with the teacher's email.
        var guardada = Config.Cargar();
        Assert.Equal(codigo.Result, guardada.Codigo);
        Assert.Equal("ana@escuela.mx", guardada.Email);
        Assert.Contains("Vinculado con Ana · ana@escuela.mx", Textos(ventana));
    }

    public override void Dispose()
    {
        ventana.Dispose();
        trabajador.Dispose();
        escaner.Dispose();
        api.Dispose();
        base.Dispose();
    }
}
