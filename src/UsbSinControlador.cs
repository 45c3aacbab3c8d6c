/*
 * Immutable record of three strings: Marca, Nombre and Descarga.
 */
namespace Apex.Agente;

public sealed record UsbSinControlador(string Marca, string Nombre, string Descarga);
