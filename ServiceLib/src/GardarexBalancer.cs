namespace ServiceLib;

/// <summary>负载均衡器定义：标签、选择器清单与策略名。</summary>
public sealed record GardarexBalancer(string Tag, IReadOnlyList<string> Selector, string Strategy);
