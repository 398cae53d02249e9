using System.Diagnostics;

namespace Mitevex.Core.Tracing;

/// <summary>
/// Источник активити Mitevex
/// </summary>
public static class MitevexTracing
{
    private static readonly ActivitySource _activitySource = new("Mitevex");

    public static Activity? StartActivity(string name, ActivityKind kind) => _activitySource.StartActivity(name, kind);

    public static Activity? StartActivity(string name, ActivityKind kind, ActivityContext parentContext) =>
        _activitySource.StartActivity(name, kind, parentContext);
}
