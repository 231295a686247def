/*
 * Holds the outcome of one call: Success stores Data with null error fields, and Failure stores a
 * message and exception with Data at its default. The private constructor makes those two
 * factories the only way to build one.
 */
using System;

namespace ProductSelection
{
    public class Result<T>
    {
        public bool IsSuccess { get; }
        public T? Data { get; }
        public string? ErrorMessage { get; }
        public Exception? Exception { get; }

        private Result(bool isSuccess, T? data, string? errorMessage, Exception? exception)
        {
            IsSuccess = isSuccess;
            Data = data;
            ErrorMessage = errorMessage;
            Exception = exception;
        }

        public static Result<T> Success(T data) => new Result<T>(true, data, null, null);

        public static Result<T> Failure(string errorMessage, Exception exception) =>
            new Result<T>(false, default, errorMessage, exception);

    }
}
