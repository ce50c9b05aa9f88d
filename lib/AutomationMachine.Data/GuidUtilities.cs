/*
 * Extension that turns unparseable or null strings into Guid.Empty instead of throwing.
 */
using System;

namespace AutomationMachine.Data
{
    public static class GuidUtilities
    {
        public static Guid ParseGuid(this string s)
        {
            return Guid.TryParse(s, out var guid) ? guid : Guid.Empty;
        }
    }
}
