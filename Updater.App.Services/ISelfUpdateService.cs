using System.Net.Http;
using Updater.Shared.Models;

namespace Updater.App.Services;

/// <summary>
/// Проверяет обновление самого лаунчера.
/// </summary>
public interface ISelfUpdateService
{
    /// <summary>
    /// Начинает обновление лаунчера, если есть новая версия.
    /// </summary>
    Task<bool> CheckAndApplyAsync(UpdateConfig cfg, HttpClient http, IProgress<OrchestratorProgress> progress, CancellationToken token);

    /// <summary>Проверяет, есть ли новая версия.</summary>
    bool IsUpdateAvailable(UpdateConfig? cfg);
}
