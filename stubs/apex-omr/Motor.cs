// Stand-in for the reading engine apex-omr.exe, a separate program that is not available here.
// It reads no marks: it speaks Lector's protocol (one JSON request a line on stdin, one reply a
// line on stdout), opens the image and writes the viewer's JPEG, so that the agent's jobs run.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json.Nodes;

if (args.Contains("--version"))
{
    Console.WriteLine("apex-omr 0.0 (sustituto sin lectura de marcas)");
    return;
}

var entrada = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
while (entrada.ReadLine() is { } linea)
{
    Console.WriteLine(Atender(linea).ToJsonString());
    Console.Out.Flush();
}

static JsonObject Atender(string linea)
{
    var reloj = Stopwatch.StartNew();
    try
    {
        var pedido = JsonNode.Parse(linea)!.AsObject();
        if (pedido["plantilla"] is not JsonObject)
            return Error("El pedido no trae plantilla.");

        Image imagen;
        try { imagen = Image.FromFile((string)pedido["imagen"]!); }
        catch (Exception e) { return Error("No se pudo abrir la imagen: " + e.Message); }

        using (imagen)
        {
            var calidad = new EncoderParameters(1);
            calidad.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long?)pedido["calidad"] ?? 75L);
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            imagen.Save((string)pedido["escaneo"]!, jpeg, calidad);
            return new JsonObject
            {
                ["ok"] = true,
                ["result"] = new JsonObject { ["matricula"] = null, ["ancho"] = imagen.Width, ["alto"] = imagen.Height },
                ["ms"] = reloj.ElapsedMilliseconds
            };
        }
    }
    catch (Exception e)
    {
        return Error(e.Message);
    }
}

static JsonObject Error(string mensaje) => new() { ["ok"] = false, ["error"] = mensaje };
