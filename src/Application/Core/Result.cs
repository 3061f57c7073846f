/*
 * Two result wrappers: Result carries IsSuccess with either a value or an error for query and CRUD
 * handlers, and Response carries an Error flag, data and a message for the quote and enrollment
 * commands.
 */
namespace Application.Core
{
    public class Result<T>
    {
        public bool IsSuccess { get; set; }
        public T Value { get; set; }
        public string Error { get; set; }

        public static Result<T> Success(T value) => new Result<T> { IsSuccess = true, Value = value };
        public static Result<T> Failure(string error) => new Result<T> { IsSuccess = false, Error = error };
    }

    public class Response<T>
    {
        public bool Error { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Ok leaves Error false; only Fail sets it, and Fail leaves Data at its default.
        /// </summary>
        public static Response<T> Ok(T data, string message) => new Response<T> { Data = data, Message = message };
        public static Response<T> Fail(string message) => new Response<T> { Error = true, Message = message };
    }
}
