namespace Evrerel.Api
{
    /// <summary>
    /// The answer every action sends: Success, a Code, a Message and the Data.
    /// </summary>
    public class ApiResult<T>
    {
        public bool Success { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// Untyped answer with the factories the controllers call.
    /// </summary>
    public class ApiResult : ApiResult<object>
    {
        public static ApiResult Ok(object data = null) => new() { Success = true, Data = data };

        public static ApiResult Error(string message, int code = 500) => new() { Code = code, Message = message };

        public static ApiResult ParameterError(string message) => Error(message, 400);

        public static ApiResult NotSupportOperation(string message) => Error(message, 405);
    }

    /// <summary>
    /// A success flag and a message, as the older actions answer.
    /// </summary>
    public record AjaxResult<T1, T2>(T1 Success, T2 Message);

    /// <summary>
    /// The answer of a finished operation.
    /// </summary>
    public class OperationResult : ApiResult
    {
        public OperationResult()
        {
            Success = true;
        }
    }
}
