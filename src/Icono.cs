using System.Drawing;
using System.Windows.Forms;

namespace Apex.Agente;

/// <summary>
/// El icono del agente. Se carga del recurso embebido: en la bandeja se necesita chico
/// y en la ventana, de tamaño grande, y sacarlo del .exe evita depender de un archivo
/// suelto que se podría borrar o mover.
/// </summary>
internal static class Icono
{
    private static Icon? completo;
    private static Icon? chico;

    /// <summary>
    /// Each size is loaded once and cached for the life of the process.
    /// </summary>
    public static Icon Crear() => completo ??= Cargar(null);

    /// <summary>
    /// SmallIconSize picks the image that fits the tray instead of shrinking the large one.
    /// </summary>
    public static Icon Bandeja() => chico ??= Cargar(SystemInformation.SmallIconSize);

    private static Icon Cargar(Size? tam)
    {
        try
        {
            // A null stream (resource absent) falls through to the generic system icon, the same
            // as a load error.
            using var flujo = typeof(Icono).Assembly.GetManifestResourceStream("calificame.ico");
            if (flujo != null) return tam == null ? new Icon(flujo) : new Icon(flujo, tam.Value);
        }
        catch (Exception e)
        {
            Registro.Error("No se pudo cargar el icono", e);
        }

        return SystemIcons.Application;
    }
}
