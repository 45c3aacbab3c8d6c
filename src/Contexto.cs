using System.Threading.Tasks;
using System.Windows.Forms;

namespace Apex.Agente;

/// <summary>
/// Une a todos los pedazos: la ventana, el icono de la bandeja, el trabajador que busca pedidos,
/// el escáner y el actualizador. Lo que llega de otros hilos se entrega en el formulario.
/// </summary>
internal sealed class Contexto : ApplicationContext
{
    private readonly Config config;
    private readonly Api api;
    private readonly Escaner escaner;
    private readonly Trabajador trabajador;
    private readonly Ventana ventana;
    private readonly NotifyIcon icono;
    private readonly Actualizador actualizador;

    public Contexto(bool minimizado)
    {
        config = Config.Cargar();
        api = new Api(config);
        escaner = new Escaner();
        trabajador = new Trabajador(config, api, escaner);
        ventana = new Ventana(config, api, trabajador);
        // Crea el formulario desde este hilo, a propósito: así las llamadas BeginInvoke
        // de Trabajador y Actualizador sí pueden entregar su resultado en el formulario.
        _ = ventana.Handle;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => Mostrar());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => Salir());

        icono = new NotifyIcon
        {
            Icon = Icono.Bandeja(),
            Text = "Califícame",
            Visible = true,
            ContextMenuStrip = menu
        };
        icono.DoubleClick += (_, _) => Mostrar();
        icono.BalloonTipClicked += (_, _) => Mostrar();

        ventana.PrimeraVezEscondida += () => icono.ShowBalloonTip(4000,
            "Califícame sigue funcionando",
            "Está en el área de notificación. Doble clic en el icono para abrirlo.",
            ToolTipIcon.Info);

        ventana.SalirPedido += Salir;

        // The worker raises Cambio on a background thread, so the tray text is set through the
        // form's thread.
        trabajador.Cambio += e => ventana.BeginInvokeSeguro(() =>
            icono.Text = Recortar("Califícame · " + e.Titulo, 63));

        Inicio.Aplicar(config.IniciarConWindows);

        Registro.Info($"Agente {Api.Version} iniciado.");

        // Runs on the thread pool so preparing the reader does not hold up the tray icon or the
        // window.
        _ = Task.Run(Lector.Preparar);

        trabajador.Iniciar();

        // The updater gets a callback rather than the worker itself, so it can ask whether a scan
        // is in progress before it restarts.
        actualizador = new Actualizador(config, () => trabajador.Ocupado);
        actualizador.Estado += t => ventana.BeginInvokeSeguro(() => ventana.MostrarActualizacion(t));
        actualizador.CerrarParaActualizar += () => ventana.BeginInvokeSeguro(Salir);
        actualizador.Iniciar();

        // An unlinked agent always opens its window, even when started minimized, because linking
        // has to be done there.
        if (!minimizado || !config.Vinculado) Mostrar();
    }

    private void Mostrar()
    {
        ventana.Show();
        if (ventana.WindowState == FormWindowState.Minimized) ventana.WindowState = FormWindowState.Normal;
        ventana.Activate();
    }

    private void Salir()
    {
        Registro.Info("Agente cerrado.");
        // Set before Close so the window knows this is a real exit and not a hide to the tray.
        ventana.Saliendo = true;
        // Teardown order: the updater and the worker stop first, so nothing is still using the
        // reader, scanner or API when those are released.
        actualizador.Dispose();
        trabajador.Dispose();
        Lector.Cerrar();
        escaner.Dispose();
        api.Dispose();
        // Hiding before Dispose keeps a dead icon from lingering in the notification area.
        icono.Visible = false;
        icono.Dispose();
        ventana.Close();
        ExitThread();
    }

    /// <summary>
    /// Keeps n - 1 characters plus the ellipsis, so the result is exactly n long; n must be at
    /// least 1.
    /// </summary>
    private static string Recortar(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;
}

internal static class Extensiones
{
    /// <summary>
    /// BeginInvoke sobre un formulario que ya se está destruyendo falla en vez de encolar:
    /// aquí se traga. El resultado del hilo de fondo se pierde, que es lo correcto si la ventana ya se cerró.
    /// </summary>
    public static void BeginInvokeSeguro(this Control c, Action a)
    {
        // Checking here first skips the exception path in the usual case; a form whose handle was
        // never created has no message loop to queue onto.
        if (c.IsDisposed || !c.IsHandleCreated) return;
        try
        {
            c.BeginInvoke(a);
        }
        catch (InvalidOperationException)
        {
            // destruido entre comprobar y llamar
        }
    }
}
