/*
 * Exception that carries the LicenseStatus explaining why a licence check or apply failed,
 * alongside the text reason.
 */
using System;
using AutomationMachine.Data.Licensing;

namespace AutomationMachine.Licensing.AMLicenseReader.Exceptions
{
    public class AmLicenseException : Exception
    {
        public LicenseStatus FaultType { get; }

        public AmLicenseException(LicenseStatus faultType, string message)
            : base(message)
        {
            FaultType = faultType;
        }
    }
}
