namespace ServiceLib.TeltaRen;

/// <summary>
/// 结构化诊断结论在值协议之间的投影形状。Avalonia 与 MAUI 各自拥有强类型映射；这里不能绑定任一 UI 类型。
/// </summary>
public sealed record TeltaRenDiagnosticCause(
    string Code,
    string Stage,
    string Certainty,
    string Message,
    string Boundary);
