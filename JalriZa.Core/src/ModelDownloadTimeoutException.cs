using System.Security.Cryptography;
namespace JalriZa.Core;
/// <summary>模型下載協商不足或回應停滯；這不是內容無法辨識。</summary>
public sealed class ModelDownloadTimeoutException(string message, Exception inner) : TimeoutException(message, inner);
