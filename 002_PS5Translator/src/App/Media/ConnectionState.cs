/*
 * Immutable snapshot of a console connection: connected and re-authentication flags, online ID,
 * running title, resolved slug and a status message. The constructor turns every null string into
 * an empty string, so none of the nullable-typed string properties ever returns null.
 */
namespace App.Media;

public sealed class ConnectionState
{
    private readonly bool isConnected;
    private readonly bool needsReauth;
    private readonly string? resolvedOnlineId;
    private readonly string? resolvedRunningTitle;
    private readonly string? resolvedSlug;
    private readonly string statusText;

    public ConnectionState(
        bool isConnected,
        bool needsReauth,
        string? resolvedOnlineId,
        string? resolvedRunningTitle,
        string? resolvedSlug,
        string? statusText)
    {
        this.isConnected = isConnected;
        this.needsReauth = needsReauth;
        this.resolvedOnlineId = resolvedOnlineId ?? string.Empty;
        this.resolvedRunningTitle = resolvedRunningTitle ?? string.Empty;
        this.resolvedSlug = resolvedSlug ?? string.Empty;
        this.statusText = statusText ?? string.Empty;
    }

    public bool IsConnected => isConnected;

    public bool NeedsReauth => needsReauth;

    public string? OnlineId => resolvedOnlineId;

    public string? RunningTitle => resolvedRunningTitle;

    public string? ResolvedSlug => resolvedSlug;

    public string? StatusText => statusText;
}
