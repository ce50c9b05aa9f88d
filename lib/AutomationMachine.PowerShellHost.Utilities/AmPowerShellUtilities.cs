using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace AutomationMachine.PowerShellHost.Utilities
{
    public static class AmPowerShellUtilities
    {
        /// <summary>
        /// The objects that a PowerShell value holds: none for null, each one for the array of a pipeline's
        /// outputs, else the value itself (a list that came back as one object stays one).
        /// </summary>
        public static IEnumerable<PSObject> GetPsObjectList(object value)
        {
            if (value == null)
            {
                return Enumerable.Empty<PSObject>();
            }

            if ((value is PSObject psObject ? psObject.BaseObject : value) is object[] items)
            {
                return items.Select(PSObject.AsPSObject).ToList();
            }

            return new[] { PSObject.AsPSObject(value) };
        }
    }
}
