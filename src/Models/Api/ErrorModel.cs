namespace NorleZo.FiscalService.Base.Models.Api
{
    /// <summary>
    /// Model for the exception, returned for failed requests.
    /// </summary>
    public class ErrorModel
    {
        /// <summary>
        /// Contains the status code that identifies the cause of the error.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Contains the error message.
        /// </summary>
        public string Message { get; set; }
    }
}
