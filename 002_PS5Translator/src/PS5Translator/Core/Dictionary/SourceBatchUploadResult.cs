using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PS5Translator.Core.Dictionary;

/// <summary>
/// 用户贡献上传结果。
/// </summary>
public sealed record SourceBatchUploadResult(
    int GamesUploaded,
    int LinesUploaded,
    string Message);
