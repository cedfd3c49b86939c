// Stand-in for the Robotico.Result package, which NuGet does not serve: only the members this project calls.
using System.Diagnostics.CodeAnalysis;

namespace Robotico.Result;

public sealed record Error(string Code, string Message);

public class Result(Error? error)
{
    public static Result Success() => new(null);

    public static Result Failure(string code, string message) => new(new Error(code, message));

    public bool IsError([NotNullWhen(true)] out Error? err) => (err = error) is not null;
}

public sealed class Result<T>(T? value, Error? error) : Result(error)
{
    public static Result<T> Success(T value) => new(value, null);

    public static new Result<T> Failure(string code, string message) => new(default, new Error(code, message));

    public bool IsSuccess([MaybeNullWhen(false)] out T result)
    {
        result = value;
        return !IsError(out _);
    }

    public T GetValue() => IsError(out var err) ? throw new InvalidOperationException(err.Message) : value!;
}
