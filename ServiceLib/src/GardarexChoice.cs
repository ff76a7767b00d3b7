namespace ServiceLib;

/// <summary>
/// Выбор автомата: какой сервер делать активным. Пустой Server — подходящего кандидата нет.
/// </summary>
public sealed record GardarexChoice(GardarexCandidate? Server, GardarexChoiceReason Reason);
