using System.ComponentModel.DataAnnotations;

namespace AM.Web.ViewModels
{
    public class VirtualMachineInfo
    {
        /// <summary>
        ///     Virtual machine name
        /// </summary>
        [Required(ErrorMessage = "computerName")]
        [MinLength(1)]
        [MaxLength(15)]
        public string VirtualMachineName { get; set; }

        /// <summary>
        ///     Virtual machine CPU
        /// </summary>
        [Min(1, "minValue")]
        public int Cpu { get; set; }

        /// <summary>
        ///     Virtual machine Memory in megabytes
        /// </summary>
        [Min(256, "minValue")]
        public int Memory { get; set; }

        /// <summary>
        ///     Host name
        /// </summary>
        [Required(ErrorMessage = "Host is required")]
        public string Host { get; set; }

        /// <summary>
        ///     Storage name
        /// </summary>
        [Required(ErrorMessage = "Storage is required")]
        public string Storage { get; set; }

        /// <summary>
        ///     Network name
        /// </summary>
        [Required(ErrorMessage = "Network is required")]
        public string Network { get; set; }

        /// <summary>
        /// Installation type.
        /// This defines whether the machine will be an empty virtual machine or from an existing virtual machine template
        /// </summary>
        [Required(ErrorMessage = "CreateFromOption is required")]
        public string CreateFromOption { get; set; }

        /// <summary>
        /// Organization unit where the AD object should be stored 
        /// </summary>
        [Required(ErrorMessage = "AdOrganizationalUnit is required")]
        public string CollectionOuPath { get; set; }

        /// <summary>
        /// Service Account
        /// </summary>
        [Required(ErrorMessage = "UserName is required")]
        public string UserName { get; set; }

        /// <summary>
        /// Service Account Password
        /// </summary>
        [Required(ErrorMessage = "Password is required")]
        public string Password { get; set; }

        /// <summary>
        /// Repeats the attribute rules in code so the model can be checked outside model binding.
        /// The name must be 1 to 15 characters, CPU at least 1 and memory at least 256 MB. Every
        /// text field must be non-empty.
        /// </summary>
        public bool TryValidateModel()
        {
            // Whitespace-only strings pass, because IsNullOrEmpty rejects only null and empty. A
            // limit changed in an attribute needs the same change here.
            return
                !string.IsNullOrEmpty(VirtualMachineName) && VirtualMachineName.Length <= 15 &&
                Cpu >= 1 &&
                Memory >= 256 &&
                !string.IsNullOrEmpty(Host) &&
                !string.IsNullOrEmpty(Storage) &&
                !string.IsNullOrEmpty(Network) &&
                !string.IsNullOrEmpty(CreateFromOption) &&
                !string.IsNullOrEmpty(CollectionOuPath) &&
                !string.IsNullOrEmpty(UserName) &&
                !string.IsNullOrEmpty(Password);
        }
    }
}
