namespace AM.Web.ViewModels.Admin
{
    /// <summary>
    /// Represents the group model for drop down lists
    /// </summary>
    public class GroupModel
    {
        /// <summary>
        /// Id holds the identity role id and Name its display name.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
