using System;

namespace AutomationMachine.Data.Domain.Models
{
    public class AmComputer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid CollectionId { get; set; }

        /// <summary>
        /// The name by which the computer is reached on the network.
        /// </summary>
        public string GetHostName()
        {
            return Name;
        }
    }
}
