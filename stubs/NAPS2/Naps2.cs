// Stand-in for NAPS2.Sdk, which NuGet does not serve here: only the members that src/Escaner.cs
// calls. Each subfolder of the folder that ESCANERES_SIMULADOS names is an eSCL scanner, and each
// image in it (by name) a sheet loaded; a sheet scanned leaves the folder.
using System.Drawing;
using System.Drawing.Imaging;

namespace NAPS2.Images
{
    public abstract class ImageContext { }

    /// <summary>Una hoja escaneada, en memoria hasta que se guarda.</summary>
    public sealed class ProcessedImage(Bitmap imagen) : IDisposable
    {
        public void Save(string ruta) => imagen.Save(ruta, ImageFormat.Jpeg);

        public void Dispose() => imagen.Dispose();
    }
}

namespace NAPS2.Images.Gdi
{
    public sealed class GdiImageContext : ImageContext { }
}

namespace NAPS2.Scan
{
    using NAPS2.Images;

    public enum Driver { Wia, Twain, Escl }
    public enum PaperSource { Flatbed, Feeder, Duplex }
    public enum BitDepth { Color }

    public sealed class PageSize
    {
        public static readonly PageSize Letter = new();
    }

    public sealed class ScanDevice(string id, string name)
    {
        public string ID => id;
        public string Name => name;
    }

    public sealed class ScanOptions
    {
        public ScanDevice? Device { get; set; }
        public Driver Driver { get; set; }
        public PaperSource PaperSource { get; set; }
        public PageSize? PageSize { get; set; }
        public int Dpi { get; set; }
        public BitDepth BitDepth { get; set; }
    }

    public sealed class ScanningContext : IDisposable
    {
        public ScanningContext(ImageContext imagenes) { }

        public void Dispose() { }
    }

    public sealed class ScanController
    {
        public ScanController(ScanningContext contexto) { }

        private static string Carpeta => Environment.GetEnvironmentVariable("ESCANERES_SIMULADOS") ?? "";

        public Task<List<ScanDevice>> GetDeviceList(Driver driver) => Task.Run(() =>
        {
            // Only eSCL (scanners on the network) exists off Windows.
            if (driver != Driver.Escl)
                throw new PlatformNotSupportedException($"{driver} solo existe en Windows.");
            if (!Directory.Exists(Carpeta)) return new List<ScanDevice>();
            return Directory.GetDirectories(Carpeta).OrderBy(d => d)
                .Select(d => new ScanDevice(d, Path.GetFileName(d))).ToList();
        });

        public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions opciones)
        {
            var hojas = Directory.Exists(opciones.Device?.ID)
                ? Directory.GetFiles(opciones.Device!.ID).OrderBy(f => f).ToList()
                : new List<string>();
            // The glass holds one sheet; the feeder takes all of them.
            foreach (var hoja in opciones.PaperSource == PaperSource.Flatbed ? hojas.Take(1) : hojas)
            {
                await Task.Yield();
                var imagen = new Bitmap(new MemoryStream(File.ReadAllBytes(hoja)));
                File.Delete(hoja);
                yield return new ProcessedImage(imagen);
            }
        }
    }
}
