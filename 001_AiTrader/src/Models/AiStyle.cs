namespace AiTrader.Models;

/// <summary>提示词生成器可选的 AI 角色风格：名称与说明。</summary>
public sealed record AiStyle(string Name, string Desc);
