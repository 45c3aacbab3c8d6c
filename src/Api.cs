using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Apex.Agente;

/// <summary>Lo que contestó el servidor: Ok si fue 2xx, su JSON y, si no, el error.</summary>
public sealed record Respuesta(bool Ok, JsonElement Json, string? Error);

/// <summary>
/// Las llamadas del agente al servidor de Califícame. El código de vinculación va como credencial
/// en cada una. Una conexión caída lanza la excepción; el trabajador la reporta.
/// </summary>
public sealed class Api(Config config) : IDisposable
{
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static string Version { get; } = typeof(Api).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public static string Sistema() => RuntimeInformation.OSDescription;

    public Task<Respuesta> Vincular(string codigo) =>
        Llamar(HttpMethod.Post, "/api/agente/vincular", new { codigo, equipo = Environment.MachineName });

    public Task<Respuesta> Latido(object datos) => Llamar(HttpMethod.Post, "/api/agente/latido", datos);

    public Task<Respuesta> Pedido(long id) => Llamar(HttpMethod.Get, $"/api/agente/pedidos/{id}", null);

    public Task<Respuesta> Estado(long id, string estado, string? detalle = null, long? atendidas = null) =>
        Llamar(HttpMethod.Post, $"/api/agente/pedidos/{id}/estado", new { estado, detalle, atendidas });

    /// <summary>La lectura va tal como la dio el motor; las imágenes, en base64.</summary>
    public Task<Respuesta> Hoja(Pendiente p, byte[]? visor, byte[]? original) =>
        Llamar(HttpMethod.Post, $"/api/agente/pedidos/{p.Pedido}/hojas", new
        {
            uid = p.Uid,
            numero = p.Numero,
            nombre = p.Nombre,
            lectura = p.Lectura,
            visor = visor == null ? null : Convert.ToBase64String(visor),
            original = original == null ? null : Convert.ToBase64String(original),
            original_ext = p.Original
        });

    private async Task<Respuesta> Llamar(HttpMethod metodo, string ruta, object? datos)
    {
        using var pedido = new HttpRequestMessage(metodo, config.Servidor.TrimEnd('/') + ruta);
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Codigo);
        if (datos != null)
            pedido.Content = new StringContent(JsonSerializer.Serialize(datos), Encoding.UTF8, "application/json");

        HttpResponseMessage r;
        try
        {
            r = await http.SendAsync(pedido);
        }
        catch (TaskCanceledException e)
        {
            // A timeout would otherwise look like the worker being cancelled and end its loop.
            throw new TimeoutException("Califícame no contestó a tiempo.", e);
        }

        using (r)
        {
            var texto = await r.Content.ReadAsStringAsync();
            JsonElement json = default;
            try { json = JsonSerializer.Deserialize<JsonElement>(texto); } catch (JsonException) { }

            var error = r.IsSuccessStatusCode ? null : Texto(json, "error") ?? $"{(int)r.StatusCode} {r.ReasonPhrase}";
            return new Respuesta(r.IsSuccessStatusCode, json, error);
        }
    }

    /// <summary>Un campo de texto de la respuesta; null si falta o no es texto.</summary>
    internal static string? Texto(JsonElement json, string nombre) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(nombre, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public void Dispose() => http.Dispose();
}
