namespace AM.Web.ViewModels.Account
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Represents a view model for login functionality
    /// </summary>
    public class LoginViewModel
    {
        [Required]
        public string Username { get; set; }

        /// <summary>
        /// DataType.Password lets views render a masked input.
        /// </summary>
        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// Label for the checkbox. Only Username and Password are required.
        /// </summary>
        [Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }
    }
}
