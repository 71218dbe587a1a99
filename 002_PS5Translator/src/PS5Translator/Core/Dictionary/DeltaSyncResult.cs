using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace PS5Translator.Core.Dictionary;

/// <summary>
/// 增量词典服务完成一次同步后的摘要。
/// </summary>
public sealed record DeltaSyncResult(
    bool Success,
    bool SkippedByThrottle,
    int AttachedPackCount,
    int DownloadedPackCount,
    int TotalDeltaEntries,
    string Message);
