/*
 * Maps activity names to async executors, each turning an input string into a Result holding an
 * output string.
 */
using Robotico.Result;

namespace BriveRel.Activities;

public sealed class LocalActivityHost
{
    private readonly Dictionary<string, Func<string, CancellationToken, Task<Result<string>>>> _executors = [];

    /// <summary>
    /// Registering a name again replaces its executor.
    /// </summary>
    public void Register(string name, Func<string, CancellationToken, Task<Result<string>>> executor) =>
        _executors[name] = executor;

    /// <summary>
    /// An unknown name yields a failed result with code activity.unregistered instead of throwing.
    /// </summary>
    public Task<Result<string>> ExecuteAsync(string name, string inputJson, CancellationToken cancellationToken = default) =>
        _executors.TryGetValue(name, out var executor)
            ? executor(inputJson, cancellationToken)
            : Task.FromResult(Result<string>.Failure("activity.unregistered", $"No executor for '{name}'."));
}
