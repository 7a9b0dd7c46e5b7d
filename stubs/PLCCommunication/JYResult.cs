// Replaces the outside library PLCCommunication: the result type its calls return.
namespace PLCCommunication
{
    public class JYResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }

        internal static JYResult CreateSuccessResult() => new JYResult { IsSuccess = true };
        internal static JYResult CreateFailedResult(string message) => new JYResult { Message = message };
    }

    public class JYResult<T> : JYResult
    {
        public T Content { get; set; }
    }
}
