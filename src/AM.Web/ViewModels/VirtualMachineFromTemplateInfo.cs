namespace AM.Web.ViewModels
{
    /// <summary>
    /// A virtual machine made from a vCenter template.
    /// </summary>
    public class VirtualMachineFromTemplateInfo : VirtualMachineInfo
    {
        /// <summary>
        /// Name of the template that the machine is made from.
        /// </summary>
        public string Template { get; set; }
    }
}
