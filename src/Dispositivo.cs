using NAPS2.Scan;

namespace Apex.Agente;

/// <summary>Un escáner que vio la búsqueda: por cuál driver, su id y nombre, y el aparato de NAPS2.</summary>
public sealed record Dispositivo(Driver Driver, string Id, string Nombre, ScanDevice Device);
