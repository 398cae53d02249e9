namespace Mitevex.Core.Auditing.Contracts;

/// <summary>
/// Информация о HTTP-запросе
/// </summary>
public class HttpContextInfo
{
    public string? UserAgent { get; set; }
    public string? RemoteIpAddress { get; set; }
    public string? Method { get; set; }
    public string? Path { get; set; }
    public string? QueryString { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new();
}
