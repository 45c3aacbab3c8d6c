// Stand-in for WMI (System.Management), which Mono does not have: only the members that
// src/Usb.cs calls. The Plug and Play devices are read from the file that PNP_SIMULADO names, a
// device a line: DeviceID, Name, PNPClass and ConfigManagerErrorCode, tab-separated.
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class ManagementObject(Dictionary<string, object> campos) : IDisposable
{
    public object? this[string nombre] => campos.TryGetValue(nombre, out var v) ? v : null;

    public void Dispose() { }
}

public sealed class ManagementObjectCollection(List<ManagementObject> objetos) : IEnumerable<ManagementObject>, IDisposable
{
    public IEnumerator<ManagementObject> GetEnumerator() => objetos.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

public sealed class ManagementObjectSearcher(string consulta) : IDisposable
{
    private static readonly string[] Campos = ["DeviceID", "Name", "PNPClass", "ConfigManagerErrorCode"];

    public ManagementObjectCollection Get()
    {
        var archivo = Environment.GetEnvironmentVariable("PNP_SIMULADO");
        var lineas = File.Exists(archivo) ? File.ReadAllLines(archivo) : [];
        // The one filter the queries use: «WHERE Campo <> valor».
        var filtro = Regex.Match(consulta, @"WHERE\s+(\w+)\s*<>\s*(\S+)", RegexOptions.IgnoreCase);
        return new(lineas.Where(l => l.Trim() != "")
            .Select(l => l.Split('\t'))
            .Select(v => Campos.Select((c, i) => (c, i)).ToDictionary(
                x => x.c, x => (object)(x.i < v.Length ? v[x.i] : "")))
            .Where(c => !filtro.Success || c[filtro.Groups[1].Value].ToString() != filtro.Groups[2].Value)
            .Select(c => new ManagementObject(c))
            .ToList());
    }

    public void Dispose() { }
}
