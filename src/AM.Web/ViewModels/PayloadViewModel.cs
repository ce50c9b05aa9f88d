namespace AM.Web.ViewModels
{
    /// <summary>
    /// A result wrapped with its status code
    /// </summary>
    public class PayloadViewModel
    {
        public object Result { get; set; }

        /// <summary>
        /// Set independently of Result; nothing here checks that the two agree.
        /// </summary>
        public int ResultCode { get; set; }
    }
}
