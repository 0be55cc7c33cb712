/*
 * A result object for callers. Instance gives a new object on each access, and OK or Error sets
 * status and message and returns the same object, so calls can chain.
 */
namespace DORDEBEXWCS_Core
{
    public class WebResponseContent
    {
        public bool Status { get; set; }
        public int code { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }

        public static WebResponseContent Instance => new WebResponseContent();

        public WebResponseContent OK(string message = null, object data = null)
        {
            Status = true;
            Message = message;
            Data = data;
            return this;
        }

        /// <summary>
        /// Error leaves Data and code as they were.
        /// </summary>
        public WebResponseContent Error(string message = null)
        {
            Status = false;
            Message = message;
            return this;
        }
    }
}
