namespace AM.Web.ViewModels
{
    using AM.Web.Utilities.Validation;

    /// <summary>
    /// Base of the view models that carry the state of the request back to the client
    /// </summary>
    public abstract class AmViewModelBase
    {
        public AmRequestState RequestState { get; } = new AmRequestState();
    }

    /// <summary>
    /// Starts as status 200 with no validation errors. The validation result is fixed per instance
    /// and filled in place.
    /// </summary>
    public class AmRequestState
    {
        public int StatusCode { get; set; } = 200;

        public AmValidationResult ValidationResult { get; } = new AmValidationResult();
    }
}
