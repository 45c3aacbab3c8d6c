namespace Apex.Agente;

/// <summary>Respuesta del motor: JSON crudo, bytes del visor o un mensaje de error.</summary>
public sealed record Lectura(string Json, byte[]? Jpg, string Resumen);
