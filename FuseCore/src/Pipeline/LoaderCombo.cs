/*
 * Builds an ordered list of weighted steps through chained Then calls, then RunAsync runs them one
 * after another against one shared context. Each step's own progress is rescaled into the overall
 * 0–1 range by its weight, and an aggregate report follows each finished step. Failures other than
 * cancellation are rewrapped with the step's name, while cancellation passes through unchanged.
 */
namespace Fuse.Core.Pipeline;

/// <param name="Stage">阶段名。由 <see cref="LoaderCombo{TContext}"/> 填充(见 RunAsync)。</param>
/// <param name="Progress">0.0–1.0 的组合内部进度</param>
/// <param name="Message">显示文本</param>
public sealed record LoaderProgress(string Stage, double Progress, string? Message = null);

/// <summary>
/// 安装管线向导:一次性按序执行多个 <see cref="ILoaderTask{TContext,TOut}"/>。
/// 进度按权重聚合;异常包装为 <see cref="LoaderStepException"/> 带阶段名。
/// </summary>
public sealed class LoaderCombo<TContext>
{
    private readonly List<Step> _steps = [];

    /// <summary>
    /// Builds a new list on every access, in the order the steps were added.
    /// </summary>
    public IReadOnlyList<string> StepNames => _steps.ConvertAll(s => s.Name);

    public LoaderCombo<TContext> Then<TOut>(
        ILoaderTask<TContext, TOut> task,
        double weight,
        Action<TContext, TOut> apply)
    {
        // The task's result is handed to apply on the same context inside the step, so apply runs
        // within RunAsync's try block and its exceptions are wrapped with this step's name as
        // well.
        _steps.Add(new Step
        {
            Name = task.Name,
            Weight = weight,
            Run = async (ctx, progress, ct) =>
            {
                var result = await task.RunAsync(ctx, progress, ct).ConfigureAwait(false);
                apply(ctx, result);
            },
        });
        return this;
    }

    public LoaderCombo<TContext> Then(string name, double weight, Func<TContext, CancellationToken, Task> body)
    {
        _steps.Add(new Step
        {
            Name = name,
            Weight = weight,
            Run = (ctx, _, ct) => body(ctx, ct),
        });
        return this;
    }

    public async Task RunAsync(TContext context, IProgress<LoaderProgress>? progress, CancellationToken cancellation)
    {
        double totalWeight = 0;
        foreach (var s in _steps) totalWeight += s.Weight;
        // If the weights sum to zero or less, dividing by 1 avoids a division by zero; with
        // weights 0 and 0, every report is 0.
        if (totalWeight <= 0) totalWeight = 1.0;

        double finished = 0;
        foreach (var step in _steps)
        {
            // Cancellation is checked only between steps; a step that ignores the token runs to
            // its end.
            cancellation.ThrowIfCancellationRequested();
            // Inner progress maps into this step's slice: weights 1 and 3, second step at 0.5
            // gives (1 + 3*0.5)/4 = 0.625. The start is taken now: Progress<T> runs the callback
            // later, possibly after finished has moved on.
            var start = finished;
            var stepProgress = new Progress<LoaderProgress>(p =>
                progress?.Report(new LoaderProgress(
                    step.Name,
                    (start + step.Weight * p.Progress) / totalWeight,
                    p.Message)));
            try
            {
                await step.Run(context, stepProgress, cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Rethrown as is, including TaskCanceledException, so callers can tell a cancel
                // from a step failure.
                throw;
            }
            catch (Exception ex)
            {
                throw new LoaderStepException(step.Name, ex);
            }
            finished += step.Weight;
            // Carries no message; with weights 1 and 3 this reports 0.25 after the first step and
            // 1.0 after the second.
            progress?.Report(new LoaderProgress(step.Name, finished / totalWeight));
        }
    }

    private sealed class Step
    {
        public required string Name;
        public required double Weight;
        public required Func<TContext, IProgress<LoaderProgress>?, CancellationToken, Task> Run;
    }
}

/// <summary>LoaderCombo 任一步失败时抛出,带阶段名,UI 可针对性显示。</summary>
public sealed class LoaderStepException : Exception
{
    public string StepName { get; }
    public LoaderStepException(string stepName, Exception inner)
        : base($"任务节点「{stepName}」失败：{inner.Message}", inner)
    {
        StepName = stepName;
    }
}
