using System.Reflection;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.Scan;

namespace Apex.Agente;

/// <summary>
/// La librería de escaneo (NAPS2.Sdk), sin su interfaz. Cada captura se
/// entrega ya guardada en disco.
/// </summary>
public sealed class Escaner : IDisposable
{
    private readonly ScanningContext contexto;
    private readonly ScanController control;
    private List<Dispositivo> vistos = [];

    public Escaner()
    {
        contexto = new ScanningContext(new GdiImageContext());
        PrepararTwain();
        control = new ScanController(contexto);
    }

    /// <summary>Lo último que mostró la búsqueda.</summary>
    public IReadOnlyList<Dispositivo> Vistos => vistos;

    /// <summary>
    /// Busca escáneres y aparatos en red (WIA, eSCL y TWAIN). Lento.
    /// </summary>
    public async Task<List<Dispositivo>> Buscar()
    {
        var lista = new List<Dispositivo>();
        // Drivers are tried one after another, and a failure or timeout in one only drops its
        // devices. At worst the whole search takes about three times the 12 s limit.
        foreach (var driver in new[] { Driver.Wia, Driver.Escl, Driver.Twain })
        {
            try
            {
                var buscar = control.GetDeviceList(driver);
                // Un driver que no responde no debe dejar la búsqueda
                // colgada: se omite y se sigue con los demás.
                if (await Task.WhenAny(buscar, Task.Delay(TimeSpan.FromSeconds(12))) != buscar)
                {
                    Registro.Info($"La búsqueda por {driver} tardó demasiado; se omite.");
                    continue;
                }
                foreach (var d in await buscar)
                    lista.Add(new Dispositivo(driver, d.ID, d.Name, d));
            }
            catch (Exception ex)
            {
                Registro.Info($"Sin escáneres por {driver}: {ex.Message}");
            }
        }
        // The previous list is replaced only after every driver has finished. If all fail, Vistos
        // becomes empty rather than stale.
        vistos = lista;
        return lista;
    }

    /// <summary>El escáner guardado entre los vistos; si no está, se busca una vez.</summary>
    public async Task<Dispositivo?> Elegido(Config c)
    {
        // Without a saved id there is nothing to match, so no search is started.
        if (c.EscanerId is null)
            return null;
        var d = Encontrar(c);
        if (d is null)
        {
            // The search runs at most once per call. If the device still is not seen, null is
            // returned.
            await Buscar();
            d = Encontrar(c);
        }
        return d;
    }

    /// <summary>
    /// The id match comes first. The name match is the fallback for when the driver reports a
    /// different id for the same device, for example after reconnecting. Both matches require the
    /// same driver.
    /// </summary>
    internal Dispositivo? Encontrar(Config c) =>
        vistos.FirstOrDefault(v => v.Driver.ToString() == c.EscanerDriver && v.Id == c.EscanerId) ??
        vistos.FirstOrDefault(v => v.Driver.ToString() == c.EscanerDriver && v.Nombre == c.EscanerNombre);

    /// <summary>
    /// Escanea y entrega cada captura como un JPG ya en disco. El barrido
    /// se cierra si el iterador se abandona o falla.
    /// </summary>
    public async IAsyncEnumerable<string> Escanear(
        Dispositivo d,
        string tipo,
        int dpi,
        bool ambasCaras,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var opciones = new ScanOptions
        {
            Device = d.Device,
            Driver = d.Driver,
            PaperSource = tipo == "cristal" ? PaperSource.Flatbed
                : ambasCaras ? PaperSource.Duplex : PaperSource.Feeder,
            PageSize = PageSize.Letter,
            Dpi = dpi,
            BitDepth = BitDepth.Color
        };
        var carpeta = Path.Combine(Config.Carpeta_Local, "escaneos");
        Directory.CreateDirectory(carpeta);

        var fluir = control.Scan(opciones).GetAsyncEnumerator();
        try
        {
            while (await fluir.MoveNextAsync())
            {
                // Each image is disposed as soon as it is saved, even when cancellation stops the
                // loop, so native bitmaps are not held while the consumer works.
                using var img = fluir.Current;
                ct.ThrowIfCancellationRequested();
                // The millisecond timestamp names the file. Two pages saved within the same
                // millisecond would map to the same path.
                var ruta = Path.Combine(carpeta, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".jpg");
                img.Save(ruta);
                yield return ruta;
            }
        }
        finally
        {
            // DisposeAsync runs when the caller stops iterating or an exception escapes, which
            // closes the scan session on the device.
            await fluir.DisposeAsync();
        }
    }

    private void PrepararTwain()
    {
        try
        {
            // Versiones recientes del SDK traen el arranque directo.
            var m = typeof(ScanningContext).GetMethod("SetUpWin32Worker", BindingFlags.Public | BindingFlags.Instance, null, [], null);
            // Instance method first. The static fallback below is only searched when this lookup
            // finds nothing.
            if (m != null)
            {
                m.Invoke(contexto, null);
                return;
            }
            // Versiones anteriores lo ofrecen en un ayudante estático,
            // así que se busca entre los tipos cargados.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var t in SafeTypes(a))
                    if (t.GetMethod("SetUpWin32Worker", BindingFlags.Public | BindingFlags.Static, null, [typeof(ScanningContext)], null) is { } m2)
                    {
                        m2.Invoke(null, [contexto]);
                        return;
                    }
            // TWAIN setup failures are logged and never thrown, so the constructor always
            // completes and WIA/eSCL stay usable.
            Registro.Info("TWAIN no disponible (sin el proceso de 32 bits). WIA y eSCL funcionan igual.");
        }
        catch (Exception ex)
        {
            Registro.Info("TWAIN no disponible: " + ex.Message);
        }
    }

    /// <summary>
    /// Los tipos de los ensamblados de NAPS2 que se pudieron cargar; los
    /// demás ensamblados se omiten.
    /// </summary>
    private static IEnumerable<Type> SafeTypes(Assembly a)
    {
        // Only NAPS2 assemblies are inspected. This keeps the search short and avoids loading
        // types from unrelated assemblies.
        if (!(a.GetName().Name ?? "").StartsWith("NAPS2", StringComparison.OrdinalIgnoreCase))
            return Type.EmptyTypes;
        try
        {
            return a.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // Partially loadable assemblies still contribute the types that did load. Null entries
            // are those that failed.
            return e.Types.Where(x => x != null)!;
        }
    }

    public void Dispose() => contexto.Dispose();
}
