/*
 * Wraps a call outcome: Ok sets Success and Data, and Fail sets Success to false with a message.
 * ErrorMessage stays empty on success.
 */
namespace DatabaseChat.Shared.Model
{
    public class ServiceResult<T>
    {   
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public T? Data { get; set; }

        public static ServiceResult<T> Ok(T data) => new ServiceResult<T> { Success = true, Data = data };
        public static ServiceResult<T> Fail(string errorMessage) => new ServiceResult<T> { Success = false, ErrorMessage = errorMessage };
    }
}
