using System;

namespace AutomationMachine.Data.Api
{
    public static class AmObjectTypeExtensions
    {
        public static bool IsValid(this AmObjectType objectType)
        {
            return Enum.IsDefined(typeof(AmObjectType), objectType);
        }
    }
}
