namespace Fuse.Core.Download;

/// <summary>
/// An IProgress that calls its action at once on the reporting thread (unlike Progress&lt;T&gt;,
/// which posts to a captured context), so nested progress stays in order.
/// </summary>
public sealed class CallbackProgress : IProgress<double>
{
    private readonly Action<double> _report;

    public CallbackProgress(Action<double> report) => _report = report;

    public void Report(double value) => _report(value);
}
