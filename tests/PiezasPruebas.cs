/*
 * Exercises, one by one, the pieces that the jobs rest on. These are settings saved and loaded in
 * the local folder, moving the old roaming folder, the folder-based scanners in glass and feeder
 * modes, and the reading engine on good, broken and missing input. They also cover USB scanner
 * warnings built from a tab-separated device list, and the updater when the app is not installed.
 */
using NAPS2.Scan;
using Velopack;

namespace Apex.Agente.Pruebas;

/// <summary>Las piezas en que descansan los trabajos: ajustes, escáner, motor, USB y actualizaciones.</summary>
public sealed class PiezasPruebas : Prueba
{
    /// <summary>
    /// The file that Cargar reads and Guardar writes.
    /// </summary>
    private static readonly string Archivo = Path.Combine(Config.Carpeta_Local, "config.json");

    [Fact]
    public void LosAjustesSeGuardanYUnArchivoIlegibleDaLosDeFabrica()
    {
        var config = Config.Cargar();
        config.EscanerNombre = "Oficina";
        config.Carpeta = "/tmp/hojas";
        config.IniciarConWindows = false;
        config.Guardar();
        var leida = Config.Cargar();
        Assert.Equal(("Oficina", "/tmp/hojas", false), (leida.EscanerNombre, leida.Carpeta, leida.IniciarConWindows));

        // Unparseable content must not throw; Cargar falls back to defaults: no scanner name,
        // feeder mode, 200 dpi and start with Windows on.
        File.WriteAllText(Archivo, "esto no es JSON");
        var fabrica = Config.Cargar();
        Assert.Equal((null, "alimentador", 200, true), (fabrica.EscanerNombre, fabrica.Tipo, fabrica.Dpi, fabrica.IniciarConWindows));
    }

    [Fact]
    public void LaCarpetaMovilDeAntesSeMudaALaLocal()
    {
        // The local folder is removed first, so only the roaming copy can supply Codigo
        // afterwards.
        Directory.Delete(Config.Carpeta_Local, true);
        // Matches the XDG_CONFIG_HOME set in Prueba's static constructor.
        var movil = Path.Combine(Raiz, "movil", "Calificame");
        Directory.CreateDirectory(movil);
        File.WriteAllText(Path.Combine(movil, "config.json"), "{\"Codigo\":\"123456\"}");

        Config.MigrarCarpetas();
        Assert.False(Directory.Exists(movil));
        Assert.Equal("123456", Config.Cargar().Codigo);
    }

    [Fact]
    public async Task ElEscanerVeLosDeEsclYElCristalTomaUnaHojaYElAlimentadorTodas()
    {
        // Each subfolder of Escaneres is a scanner, and the images inside it are its pages.
        var uno = Path.Combine(Escaneres, "Uno");
        foreach (var n in new[] { "1.png", "2.png", "3.png" })
            Hoja(uno, n);
        Directory.CreateDirectory(Path.Combine(Escaneres, "Dos"));
        using var escaner = new Escaner();

        var vistos = await escaner.Buscar();
        // An empty folder still shows up as a device.
        Assert.Equal(new[] { "Dos", "Uno" }, vistos.Select(d => d.Nombre).OrderBy(n => n));
        Assert.All(vistos, d => Assert.Equal(Driver.Escl, d.Driver));

        var disp = vistos.Single(d => d.Nombre == "Uno");
        // The glass takes one page and the feeder takes the rest, so the feeder gets two of the
        // three.
        foreach (var (tipo, cuantas) in new[] { ("cristal", 1), ("alimentador", 2) })
        {
            var salieron = 0;
            await foreach (var ruta in escaner.Escanear(disp, tipo, 200, false))
            {
                salieron++;
                // Pages come out as JPEG, starting with its start-of-image marker, although they
                // went in as PNG.
                Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(ruta).Take(2));
            }
            Assert.Equal(cuantas, salieron);
        }
        // Every scanned page is removed from the scanner folder.
        Assert.Empty(Directory.GetFiles(uno));
    }

    [Fact]
    public void ElMotorLeeLaHojaBuenaYDaSuErrorConLaMala()
    {
        // A blank sheet with an empty template reads without error and gives a Jpg and a timed
        // summary.
        var buena = Lector.Leer(Hoja(Raiz, "buena.png"), "{}");
        Assert.NotNull(buena.Jpg);
        Assert.Matches("^matrícula — · [0-9]+ ms$", buena.Resumen);

        var mala = Path.Combine(Raiz, "mala.jpg");
        File.WriteAllText(mala, "no es una imagen");
        // A broken image returns a failed reading instead of throwing.
        var lectura = Lector.Leer(mala, "{}");
        Assert.Null(lectura.Jpg);
        Assert.StartsWith("No se pudo abrir la imagen", lectura.Resumen);
        Assert.Contains("\"ok\":false", lectura.Json);
    }

    [Fact]
    public void SinElMotorLaLecturaLoDice()
    {
        var motor = Path.Combine(AppContext.BaseDirectory, "apex-omr.exe");
        // The engine is closed before its executable is moved aside, and the finally puts the
        // executable back because the engine is shared by the whole process.
        Lector.Cerrar();
        File.Move(motor, motor + ".aparte");
        try
        {
            Lector.Preparar();
            Assert.Equal("no encontrado", Lector.Version);
            var lectura = Lector.Leer(Hoja(Raiz, "hoja.png"), "{}");
            Assert.Null(lectura.Jpg);
            Assert.StartsWith("No se pudo usar el motor", lectura.Resumen);
        }
        finally
        {
            File.Move(motor + ".aparte", motor);
        }
    }

    [Fact]
    public void SoloSeAvisaDelEscanerUsbDeMarcaConocidaQueTieneError()
    {
        // Columns are device id, name, class and a trailing number. Only the fi-7160 pair may
        // yield a warning, and its two instances collapse into one.
        var pnp = Path.Combine(Raiz, "pnp.tsv");
        File.WriteAllLines(pnp,
        [
            "USB\\VID_04C5&PID_132E\\1\tfi-7160\tImage\t28",
            "USB\\VID_04C5&PID_132E\\2\tfi-7160\tImage\t28",
            "USB\\VID_03F0&PID_2B17\\3\tHP LaserJet 1020\tPrinter\t28",
            "USB\\VID_04B8&PID_013A\\4\tEPSON Perfection V39\tImage\t0",
            "PCI\\VEN_04C5&DEV_0001\\5\tfi-scanner PCI\tImage\t28",
        ]);
        Environment.SetEnvironmentVariable("PNP_SIMULADO", pnp);

        var falta = Assert.Single(Usb.SinControlador());
        Assert.Equal(("Fujitsu / Ricoh (PFU)", "fi-7160", "https://www.pfu.ricoh.com/global/scanners/downloads/"),
            (falta.Marca, falta.Nombre, falta.Descarga));
    }

    [Fact]
    public void SinInstaladorElActualizadorSoloDiceLaVersion()
    {
        // As Program does before anything else.
        VelopackApp.Build().Run();
        // With no installation, Iniciar reports exactly one status, and that status names the
        // current version.
        using var actualizador = new Actualizador(new Config(), () => false);
        var avisos = new List<string>();
        actualizador.Estado += avisos.Add;
        actualizador.Iniciar();
        Assert.Contains(Api.Version, Assert.Single(avisos));
    }
}
