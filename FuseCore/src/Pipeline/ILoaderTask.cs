namespace Fuse.Core.Pipeline;

/// <summary><see cref="LoaderCombo{TContext}"/> 的一步:读上下文,结果交给 Then 的 apply。</summary>
public interface ILoaderTask<TContext, TOut>
{
    /// <summary>阶段名,LoaderProgress.Stage 与 LoaderStepException.StepName 用它。</summary>
    string Name { get; }

    /// <summary>progress 报告本步内部的 0.0–1.0。</summary>
    Task<TOut> RunAsync(TContext context, IProgress<LoaderProgress>? progress, CancellationToken ct);
}
