namespace SyveZa.Domain.Common;

/// <summary>
/// The outcome of an operation: a value on success, an error message on failure.
/// </summary>
public sealed class Result<T>
{
    public bool IsSuccess { get; private init; }
    /// <summary>
    /// Left unset on failure.
    /// </summary>
    public T? Value { get; private init; }
    /// <summary>
    /// Left unset on success.
    /// </summary>
    public string? ErrorMessage { get; private init; }

    public static Result<T> Success(T value) => new() { IsSuccess = true, Value = value };

    public static Result<T> Failure(string errorMessage) => new() { ErrorMessage = errorMessage };
}
