/*
 * Carries a user's identity, email and group memberships for the admin pages, along with selection
 * and visibility flags. UserExtensions fills AdAccount from the stored user's SID and maps it back
 * into the user's name and SID.
 */
namespace AM.Web.ViewModels.Admin
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    /// Represents the user model
    /// </summary>
    public class UserViewModel : AmViewModelBase
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public string AdAccount { get; set; }

        /// <summary>
        /// Email is the only property here marked as required.
        /// </summary>
        [Required(ErrorMessage = "User email is required")]
        [DataType(DataType.EmailAddress, ErrorMessage = "Please provide a valid email address")]
        public string Email { get; set; }

        public List<GroupModel> Groups { get; set; }

        public bool IsSelected { get; set; }

        public bool ContainsSelectedGroup { get; set; }

        public bool IsVisible { get; set; }

        public string FullName { get; set; }
    }
}
