/*
 * Identity role whose constructors assign a fresh Guid string as Id; the named overload chains to
 * that constructor before setting Name.
 */
using System;
using Microsoft.AspNetCore.Identity;

namespace AM.Web.Models
{
    public class Role : IdentityRole
    {
        public Role()
        {
            Id = Guid.NewGuid().ToString();
        }

        public Role(string name) : this()
        {
            Name = name;
        }
    }
}
