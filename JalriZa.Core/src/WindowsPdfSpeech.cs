using System.Security.Cryptography;
using System.Text.Json;

namespace JalriZa.Core;

/// <summary>語音清單項目：穩定識別、顯示名稱與語言。</summary>
public sealed record ReadingVoice(string Id, string Name, string Language);

/// <summary>朗讀文字及其在原 PDF 文字中的字元位置。</summary>
public sealed record ReadingSpeechText(int Position, string Text);
