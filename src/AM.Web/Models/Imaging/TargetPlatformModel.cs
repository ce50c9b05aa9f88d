/*
 * Target platform credentials and URL with environment and collection Ids. The constructor starts
 * the three strings empty instead of null.
 */
using System;

namespace AM.Web.Models.Imaging
{
    public class TargetPlatformModel
    {
        public string Username { get; set;}
        public string Password { get; set;}
        public string Url { get; set;}
        public Guid EnvironmentId {get; set;}
        public Guid CollectionId { get; set;}
        
        public TargetPlatformModel()
        {
            Username = Password = Url = string.Empty;
        }
    }
}
