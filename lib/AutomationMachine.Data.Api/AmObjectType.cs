/*
 * Lists the kinds of AM objects and turns a route name into one, ignoring case. Empty names and
 * unknown names both end in a ValidationException.
 */
namespace AutomationMachine.Data.Api
{
    public enum AmObjectType
    {
        Package,
        Layer,
        Collection,
        GoldenEnvironment,
        Computer,
        UserTargetedLayer,
        MediaInfo
    }
}

namespace AutomationMachine.Data.Api
{
    using System;
    using AutomationMachine.Data.BusinessObjects.Validation;

    public static class AmObjectTypeExtensions
    {
        /// <summary>
        /// IsDefined rejects values cast from numbers outside the listed members.
        /// </summary>
        public static bool IsValid(this AmObjectType objectType)
        {
            return Enum.IsDefined(typeof(AmObjectType), objectType);
        }

        /// <summary>
        /// The object type named in a route, such as "package" or "collection".
        /// </summary>
        public static AmObjectType ToAmObjectType(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ValidationException("An object type must be given.");
            }

            // TryParse also accepts numeric strings. "2" parses to Collection and passes, while
            // "99" parses to an undefined value, which IsValid rejects.
            if (!Enum.TryParse(name, true, out AmObjectType objectType) || !objectType.IsValid())
            {
                throw new ValidationException($"{name} is no object type.");
            }

            return objectType;
        }
    }
}
