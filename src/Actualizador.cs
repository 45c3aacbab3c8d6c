using Velopack;

namespace Apex.Agente;

/// <summary>
/// Las actualizaciones del agente, con Velopack, desde el servidor de Califícame. Descarga sola y
/// reinicia solo cuando el agente no está ocupado, para no cortar un escaneo.
/// </summary>
internal sealed class Actualizador(Config config, Func<bool> ocupado) : IDisposable
{
    private static readonly TimeSpan Cada = TimeSpan.FromHours(4);

    private readonly UpdateManager manager = new(config.Servidor.TrimEnd('/') + "/agente/actualizaciones");
    private readonly CancellationTokenSource cts = new();

    public event Action<string>? Estado;
    public event Action? CerrarParaActualizar;

    public void Iniciar()
    {
        // Only an agent installed by Velopack's installer has somewhere to apply an update to.
        if (!manager.IsInstalled)
        {
            Avisar($"Versión {Api.Version}. Sin actualizaciones automáticas: este agente no se instaló con su instalador.");
            return;
        }
        _ = Task.Run(() => Ciclo(cts.Token));
    }

    private async Task Ciclo(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var nueva = await manager.CheckForUpdatesAsync();
                if (nueva == null)
                    Avisar($"Versión {Api.Version}, al día.");
                else
                {
                    var version = nueva.TargetFullRelease.Version;
                    Avisar($"Descargando la versión {version}…");
                    await manager.DownloadUpdatesAsync(nueva, null, ct);
                    while (ocupado())
                        await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    Avisar($"Se cierra para instalar la versión {version}.");
                    // The updater waits for this process to end, applies the update and starts it again.
                    manager.WaitExitThenApplyUpdates(nueva.TargetFullRelease, true, true, []);
                    CerrarParaActualizar?.Invoke();
                    return;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                Registro.Error("No se pudo actualizar", e);
                Estado?.Invoke("No se pudo actualizar: " + e.Message);
            }

            try { await Task.Delay(Cada, ct); } catch (OperationCanceledException) { return; }
        }
    }

    private void Avisar(string texto)
    {
        Registro.Info(texto);
        Estado?.Invoke(texto);
    }

    public void Dispose()
    {
        cts.Cancel();
        cts.Dispose();
    }
}
