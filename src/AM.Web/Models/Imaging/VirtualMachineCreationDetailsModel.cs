/*
 * Name, CPU and memory for a new VM. The constructor sets an empty name and zero for both numbers.
 */
namespace AM.Web.Models.Imaging
{
    public class VirtualMachineCreationDetailsModel
    {
        public string VmName { get; set; }
        public int Cpu { get; set; }
        public int Memory { get; set; }

        public VirtualMachineCreationDetailsModel()
        {
            VmName = string.Empty;
            Cpu = 0;
            Memory = 0;
        }
    }
}
