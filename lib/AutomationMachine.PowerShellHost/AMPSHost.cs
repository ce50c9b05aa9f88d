using System;
using System.Globalization;
using System.Management.Automation.Host;

namespace AutomationMachine.PowerShellHost
{
    /// <summary>
    /// The PowerShell host of the runspaces that AM opens: it has no console, and what the scripts write to the
    /// host goes to its user interface.
    /// </summary>
    public class AMPSHost : PSHost
    {
        private readonly Guid _instanceId = Guid.NewGuid();
        private readonly AMPSHostDefaultUI _ui;
        private readonly string _name;

        public AMPSHost(AMPSHostDefaultUI ui, string name)
        {
            _ui = ui;
            _name = name;
        }

        public override string Name => _name;

        public override Version Version => new Version(1, 0);

        public override Guid InstanceId => _instanceId;

        public override PSHostUserInterface UI => _ui;

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        public override void SetShouldExit(int exitCode)
        {
        }

        public override void EnterNestedPrompt()
        {
            throw AMPSHostDefaultUI.NotInteractive();
        }

        public override void ExitNestedPrompt()
        {
            throw AMPSHostDefaultUI.NotInteractive();
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }
    }
}
