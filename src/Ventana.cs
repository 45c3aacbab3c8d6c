/*
 * Builds the agent's main window in code from nested flow panels and fills its fields from the
 * shared Config. Each change the user makes is written straight back to that Config with Guardar.
 * Worker state and new log lines arrive from other threads and go through BeginInvokeSeguro before
 * touching any control. Linking sends the typed code through Api; on success it stores the code,
 * name and email and swaps the link panel for the account line. A user close only hides the form
 * unless Saliendo was set first.
 */
using System.Drawing;

namespace Apex.Agente;

/// <summary>
/// La ventana principal, hecha en código: el estado, la vinculación, el escáner, la carpeta
/// vigilada, el registro y las actualizaciones. Cerrarla la esconde en la bandeja; solo «Salir»
/// termina el agente.
/// </summary>
internal sealed class Ventana : Form
{
    private readonly Config config;
    private readonly Api api;
    private readonly Trabajador trabajador;

    private readonly Label titulo = new() { AutoSize = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold) };
    private readonly Label detalle = Texto("");
    private readonly Label enCola = Texto("");
    /// <summary>
    /// Assigned in the constructor because C# field initializers cannot refer to other instance
    /// fields such as codigo, vincular and aviso.
    /// </summary>
    private readonly FlowLayoutPanel conectar;
    private readonly TextBox codigo = new() { Width = 200 };
    private readonly Button vincular = new() { Text = "Conectar", AutoSize = true };
    private readonly Label aviso = Texto("");
    private readonly Label cuenta = Texto("");
    private readonly Button buscar = new() { Text = "Buscar escáneres", AutoSize = true };
    /// <summary>
    /// Holds Dispositivo items shown by Nombre, but at start it may hold only the saved name as a
    /// plain string.
    /// </summary>
    private readonly ComboBox escaneres = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, DisplayMember = "Nombre" };
    private readonly RadioButton cristal = new() { Text = "Cristal", AutoSize = true };
    private readonly RadioButton alimentador = new() { Text = "Alimentador", AutoSize = true };
    private readonly Label sinControlador = Texto("");
    private readonly TextBox carpeta = new() { Width = 360 };
    private readonly CheckBox conWindows = new() { Text = "Iniciar con Windows", AutoSize = true };
    private readonly TextBox registro = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 520, Height = 150 };
    private readonly Label actualizacion = Texto("");
    /// <summary>
    /// Makes PrimeraVezEscondida fire only the first time this window is hidden.
    /// </summary>
    private bool escondidaAntes;

    /// <summary>La primera vez que se esconde en la bandeja, para avisar que sigue funcionando.</summary>
    public event Action? PrimeraVezEscondida;

    /// <summary>
    /// The Salir button only raises this; the window neither closes itself nor sets Saliendo.
    /// </summary>
    public event Action? SalirPedido;

    /// <summary>Cuando es cierto, cerrar la ventana la cierra de verdad.</summary>
    public bool Saliendo { get; set; }

    public Ventana(Config config, Api api, Trabajador trabajador)
    {
        this.config = config;
        this.api = api;
        this.trabajador = trabajador;

        Text = "Califícame";
        Icon = Icono.Crear();
        ClientSize = new Size(560, 680);
        StartPosition = FormStartPosition.CenterScreen;

        var elegir = new Button { Text = "Elegir…", AutoSize = true };
        var salir = new Button { Text = "Salir", AutoSize = true };
        conectar = Columna(Encabezado("Conectar esta computadora"),
            Texto("Escribe el código que te da Califícame al conectar una computadora."),
            Fila(codigo, vincular), aviso);

        var todo = Columna(titulo, detalle, enCola, conectar, cuenta,
            Encabezado("Escáner"), Fila(buscar, escaneres), Fila(cristal, alimentador), sinControlador,
            Encabezado("Carpeta vigilada"), Fila(carpeta, elegir), conWindows,
            Encabezado("Registro"), registro, actualizacion, salir);
        todo.Dock = DockStyle.Fill;
        todo.AutoScroll = true;
        Controls.Add(todo);

        if (config.EscanerNombre != null)
        {
            // The saved choice shows by name until a search brings the real device.
            escaneres.Items.Add(config.EscanerNombre);
            // SelectionChangeCommitted fires only on a user choice, so this preset does not
            // rewrite the config.
            escaneres.SelectedIndex = 0;
        }
        (config.Tipo == "cristal" ? cristal : alimentador).Checked = true;
        // A null folder shows as an empty box; GuardarCarpeta turns blank text back into null.
        carpeta.Text = config.Carpeta ?? "";
        conWindows.Checked = config.IniciarConWindows;
        MostrarCuenta();

        vincular.Click += async (_, _) => await Vincular(codigo.Text);
        buscar.Click += async (_, _) => await Buscar();
        escaneres.SelectionChangeCommitted += (_, _) => Elegir(escaneres.SelectedItem as Dispositivo);
        // Only cristal is watched: checking alimentador unchecks cristal, which also raises this,
        // so Tipo follows both buttons. A saved Tipo other than "cristal" shows as alimentador.
        cristal.CheckedChanged += (_, _) => { config.Tipo = cristal.Checked ? "cristal" : "alimentador"; config.Guardar(); };
        // A typed path is saved when focus leaves the box, not on every keystroke.
        carpeta.Leave += (_, _) => GuardarCarpeta(carpeta.Text);
        elegir.Click += (_, _) => ElegirCarpeta();
        conWindows.CheckedChanged += (_, _) =>
        {
            config.IniciarConWindows = conWindows.Checked;
            config.Guardar();
            Inicio.Aplicar(conWindows.Checked);
        };
        salir.Click += (_, _) => SalirPedido?.Invoke();

        // Each worker state change also refreshes the queue count and the account line, and each
        // new log line refreshes the queue count.
        trabajador.Cambio += e => this.BeginInvokeSeguro(() => MostrarEstado(e));
        Registro.Nueva += linea => this.BeginInvokeSeguro(() =>
        {
            registro.AppendText(linea + Environment.NewLine);
            MostrarCola();
        });
    }

    /// <summary>
    /// Sets the label with no marshalling, so it must be called on the window's thread.
    /// </summary>
    public void MostrarActualizacion(string texto) => actualizacion.Text = texto;

    /// <summary>Vincula con el código del docente; el servidor dice si es bueno.</summary>
    internal async Task Vincular(string texto)
    {
        // After trimming, a code of only spaces counts as empty, and the stored code has no stray
        // spaces.
        texto = texto.Trim();
        if (texto == "")
        {
            aviso.Text = "Escribe el código que te da Califícame.";
            return;
        }

        // Disabled during the await so a second click cannot send the code twice; finally
        // re-enables it on every path, the early return included.
        vincular.Enabled = false;
        aviso.Text = "Conectando…";
        try
        {
            var r = await api.Vincular(texto);
            if (!r.Ok)
            {
                // Either the server's "error" field or the status code and reason phrase, as built
                // in Api.Llamar.
                aviso.Text = r.Error;
                return;
            }
            // Api sends this code as the Bearer credential on every later call.
            config.Codigo = texto;
            // A reply without nombre or email throws here and lands in the catch below before
            // Guardar runs; a JSON null value becomes "".
            config.Nombre = r.Json.GetProperty("nombre").GetString() ?? "";
            config.Email = r.Json.GetProperty("email").GetString() ?? "";
            config.Guardar();
            aviso.Text = "";
            codigo.Text = "";
            Registro.Info($"Vinculado con {config.Nombre} ({config.Email}).");
            MostrarCuenta();
        }
        catch (Exception e)
        {
            aviso.Text = "Sin comunicación con Califícame: " + e.Message;
        }
        finally
        {
            vincular.Enabled = true;
        }
    }

    private async Task Buscar()
    {
        buscar.Enabled = false;
        try
        {
            // The list is rebuilt, dropping the saved-name placeholder string.
            var lista = await trabajador.Escaner.Buscar();
            escaneres.Items.Clear();
            foreach (var d in lista)
                escaneres.Items.Add(d);
            // A selection set in code does not raise SelectionChangeCommitted, so reselecting the
            // saved scanner does not save again.
            if (trabajador.Escaner.Encontrar(config) is { } elegido) escaneres.SelectedItem = elegido;

            // With no scanner at all, a USB one that lacks its driver is the likely reason.
            var faltan = lista.Count == 0 ? await Task.Run(Usb.SinControlador) : [];
            // Scanners found clear the message. With none found and no driverless USB device, it
            // gives the plain message; otherwise one line per device names its brand, name and
            // download link. The USB check runs in Task.Run so the window keeps responding.
            sinControlador.Text = lista.Count > 0 ? "" :
                faltan.Count == 0 ? "No se encontró ningún escáner." :
                string.Join(Environment.NewLine, faltan.Select(u =>
                    $"{u.Marca}: «{u.Nombre}» no tiene su controlador. Descárgalo de {u.Descarga}"));
        }
        finally
        {
            buscar.Enabled = true;
        }
    }

    private void Elegir(Dispositivo? d)
    {
        // Null when the selected item is the saved-name string, so choosing it changes nothing.
        if (d == null) return;
        config.EscanerId = d.Id;
        // Stored as the enum's name; for example, Driver.Escl is saved as "Escl".
        config.EscanerDriver = d.Driver.ToString();
        config.EscanerNombre = d.Nombre;
        config.Guardar();
        Registro.Info($"Escáner elegido: {d.Nombre} ({d.Driver}).");
    }

    private void ElegirCarpeta()
    {
        using var dialogo = new FolderBrowserDialog { SelectedPath = carpeta.Text };
        // Cancelling the dialog leaves both the box and the config unchanged.
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        carpeta.Text = dialogo.SelectedPath;
        GuardarCarpeta(carpeta.Text);
    }

    private void GuardarCarpeta(string texto)
    {
        // "" and "   " both store null; any other text is stored trimmed.
        config.Carpeta = string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
        config.Guardar();
    }

    private void MostrarEstado(EstadoAgente e)
    {
        titulo.Text = e.Titulo;
        detalle.Text = e.Detalle;
        MostrarCola();
        MostrarCuenta();
    }

    private void MostrarCola()
    {
        var n = trabajador.Cola.Cuantas;
        // Zero empties the label; for example, 3 shows "3 hoja(s) por enviar.".
        enCola.Text = n == 0 ? "" : $"{n} hoja(s) por enviar.";
    }

    /// <summary>Sin vincular se ve dónde poner el código; vinculado, de quién es.</summary>
    private void MostrarCuenta()
    {
        // Exactly one of the link panel and the account line is visible at a time.
        conectar.Visible = !config.Vinculado;
        cuenta.Visible = config.Vinculado;
        cuenta.Text = $"Vinculado con {config.Nombre} · {config.Email}";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's close only hides it: the agent keeps working from the tray.
        if (!Saliendo && e.CloseReason == CloseReason.UserClosing)
        {
            // Other close reasons, such as Windows shutting down or Application.Exit, are not
            // cancelled and still close the form.
            e.Cancel = true;
            Hide();
            if (!escondidaAntes)
            {
                escondidaAntes = true;
                PrimeraVezEscondida?.Invoke();
            }
        }
        // Called after setting Cancel, so FormClosing subscribers see the cancellation.
        base.OnFormClosing(e);
    }

    /// <summary>
    /// A MaximumSize width of 520 with height 0 makes an AutoSize label wrap at 520 pixels and grow
    /// downward with no height limit.
    /// </summary>
    private static Label Texto(string texto) => new() { Text = texto, AutoSize = true, MaximumSize = new Size(520, 0) };

    /// <summary>
    /// The top margin of 12 sets each section apart from the one above.
    /// </summary>
    private static Label Encabezado(string texto) =>
        new() { Text = texto, AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold), Margin = new Padding(3, 12, 3, 3) };

    private static FlowLayoutPanel Fila(params Control[] controles) => Panel(FlowDirection.LeftToRight, controles);

    private static FlowLayoutPanel Columna(params Control[] controles) => Panel(FlowDirection.TopDown, controles);

    private static FlowLayoutPanel Panel(FlowDirection direccion, Control[] controles)
    {
        // WrapContents false keeps a row on one line. GrowAndShrink sizes each panel to its
        // contents, so nested rows and columns stack without gaps.
        var panel = new FlowLayoutPanel
        {
            FlowDirection = direccion,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        panel.Controls.AddRange(controles);
        return panel;
    }
}
