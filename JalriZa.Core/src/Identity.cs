namespace JalriZa.Core;

/// <summary>名冊中的一個身份：原文、替代權杖與可讀別名。</summary>
public record Identity(
    string Id,
    string Kind,
    string Original,
    string Token,
    List<string> Aliases,
    string? Role = null);
