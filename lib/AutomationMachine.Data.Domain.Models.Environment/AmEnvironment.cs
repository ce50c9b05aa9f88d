using System;

namespace AutomationMachine.Data.Domain.Models.Environment
{
    public class AmEnvironment
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
