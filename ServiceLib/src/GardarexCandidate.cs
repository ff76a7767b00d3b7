/*
 * Couples a listed server with its measured delay and an optional catalog note. Is matches the
 * name exactly and case-sensitively, or the host ignoring case, surrounding spaces and trailing
 * dots.
 */
using System;
using System.Collections.Generic;

namespace ServiceLib;

/// <summary>
/// Кандидат автовыбора: сервер из листинга с результатом замера.
/// </summary>
/// <param name="Id">Идентификатор узла.</param>
/// <param name="Name">Имя как в списке серверов.</param>
/// <param name="Host">Адрес узла.</param>
/// <param name="Delay">Результат замера задержки.</param>
/// <param name="Note">
/// Запись каталога: подпись, приоритет, скрытие. null — узел без записи.
/// </param>
/// <param name="History">
/// История замеров, самый новый последним; null — истории нет.
/// </param>
public sealed record GardarexCandidate(string Id, string Name, string? Host, int Delay, GardarexServerNote? Note = null, IReadOnlyList<int>? History = null)
{
    /// <summary>
    /// Without a note, a candidate is never hidden and has priority 0.
    /// </summary>
    public bool Hidden => Note?.IsHidden ?? false;

    public int Priority => Note?.Priority ?? 0;

    /// <summary>
    /// Совпадение по имени или по адресу узла (без учета регистра и конечной точки).
    /// </summary>
    public bool Is(string nameOrHost) =>
        Name == nameOrHost || (Host is not null && string.Equals(Host.Trim().TrimEnd('.'), nameOrHost.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
}
