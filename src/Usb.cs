using System.Management;
using System.Text.RegularExpressions;

namespace Apex.Agente;

/// <summary>Los escáneres USB necesitan el controlador de su marca; sin él no hay escaneo.
/// Aquí avisamos cuando uno está conectado y le falta.</summary>
public static class Usb
{
    /// <summary>Marca por identificador USB. El identificador viene como "VID_04C5&PID_12F7"; así se
    /// reconoce el aparato y se le da el enlace correcto. `SoloEscaneres` marca a los que sólo hacen
    /// escáner: ahí no hay duda de que es para escanear.</summary>
    private sealed record Marca(string Nombre, string Descarga, bool SoloEscaneres);

    private static readonly Dictionary<string, Marca> Marcas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["04C5"] = new("Fujitsu / Ricoh (PFU)", "https://www.pfu.ricoh.com/global/scanners/downloads/", true),
        ["29CC"] = new("Kodak Alaris", "https://www.alarisworld.com/support", true),
        ["040A"] = new("Kodak", "https://www.alarisworld.com/support", false),
        ["0638"] = new("Avision", "https://www.avision.com/en/support", true),
        ["07B3"] = new("Plustek", "https://plustek.com/support/", true),
        ["04F9"] = new("Brother", "https://support.brother.com/", false),
        ["04B8"] = new("Epson", "https://epson.com/support", false),
        ["04A9"] = new("Canon", "https://www.canon.com/support/", false),
        ["03F0"] = new("HP", "https://support.hp.com/drivers", false),
        ["05CA"] = new("Ricoh", "https://www.ricoh.com/support", false),
        ["0482"] = new("Kyocera", "https://www.kyoceradocumentsolutions.com/support/", false),
        ["0924"] = new("Xerox", "https://www.support.xerox.com/", false),
    };

    private static readonly Regex Vid = new("VID_([0-9A-F]{4})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Si el usuario conectó un escáner por USB y Windows lo marca con error de controlador, devolvemos
    /// qué falta y a dónde ir por ello.
    /// </summary>
    public static List<UsbSinControlador> SinControlador()
    {
        var encontrados = new List<UsbSinControlador>();
        try
        {
            // The WMI filter keeps only devices with a nonzero ConfigManagerErrorCode, meaning
            // Windows reports a problem with them.
            using var buscador = new ManagementObjectSearcher(
                "SELECT Name, DeviceID, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            // The collection and each object hold COM handles until they are disposed.
            using var resultados = buscador.Get();
            foreach (ManagementObject o in resultados)
            {
                using var _ = o;
                // A missing DeviceID becomes empty and is then skipped by the USB prefix check.
                string id = o["DeviceID"] as string ?? "";
                if (!id.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) continue; // solo USB

                var m = Vid.Match(id);
                // Only vendors listed in Marcas are reported; the captured four hex digits are
                // looked up case-insensitively, so "vid_04c5" finds "04C5".
                if (!m.Success || !Marcas.TryGetValue(m.Groups[1].Value, out var marca)) continue;

                string nombre = o["Name"] as string ?? "";
                string clase = o["PNPClass"] as string ?? "";
                bool esEscaner = clase.Equals("Image", StringComparison.OrdinalIgnoreCase)
                                 || nombre.Contains("scan", StringComparison.OrdinalIgnoreCase)
                                 || nombre.Contains("escáner", StringComparison.OrdinalIgnoreCase)
                                 || nombre.Contains("fi-", StringComparison.OrdinalIgnoreCase);
                // Brands that also make printers count only when the class or name points to a
                // scanner; brands in SoloEscaneres pass without that check.
                if (!marca.SoloEscaneres && !esEscaner) continue;

                // A device without a name still gets a readable label.
                encontrados.Add(new UsbSinControlador(marca.Nombre, nombre == "" ? "Escáner USB" : nombre, marca.Descarga));
            }
        }
        catch (Exception ex)
        {
            // Any WMI failure is logged and swallowed, returning whatever was gathered before the
            // error.
            Registro.Info("No se pudo revisar lo conectado por USB: " + ex.Message);
        }
        // Several PnP entries can share one brand and name, so duplicates are dropped by brand
        // plus name, keeping the first; an empty list comes back when nothing matches or the query
        // failed.
        return encontrados.DistinctBy(x => x.Marca + x.Nombre).ToList();
    }
}
