/*
 * Identity user with a full name, a SID string and a navigation collection of role links; each new
 * instance gets a fresh Guid string Id.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace AM.Web.Models
{
    public class User : IdentityUser
    {
        public string FullName { get; set; }
        public string UserSid { get; set; }

        public virtual ICollection<IdentityUserRole<string>> Roles { get; } = new List<IdentityUserRole<string>>();

        public User()
        {
            Id = Guid.NewGuid().ToString();
        }
    }
}
