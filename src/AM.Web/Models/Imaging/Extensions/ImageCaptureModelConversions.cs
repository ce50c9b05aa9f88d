/*
 * Maps ImageFinalizationActionType to and from the display labels of an AM list variable.
 * ToAmVariableValue builds a List whose PossibleValues are the three labels and whose Value is the
 * current label. ConvertImageFinalizationActionToEnum parses a label back into the enum.
 */
using AutomationMachine.Data.BusinessObjects;
using System;
using System.Collections.Generic;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Imaging.Extensions
{
    public static class ImageCaptureModelConversions
    {
        public static List ToAmVariableValue(this ImageFinalizationActionType finalizationAction)
        {
            // These labels must match both switches below exactly. Otherwise a round trip through
            // the variable falls back to DoNothing.
            return new List()
            {
                PossibleValues = new List<string>()
                {
                    "Do nothing",
                    "Store disk",
                    "Convert to template"
                },
                Value = finalizationAction.ToAmVariableValueString(),
            };
        }

        private static string ToAmVariableValueString(this ImageFinalizationActionType imageFinalizationActionType)
        {
            // Any enum value without its own arm is written as "Do nothing".
            return imageFinalizationActionType switch
            {
                ImageFinalizationActionType.DoNothing => "Do nothing",
                ImageFinalizationActionType.StoreDisk => "Store disk",
                ImageFinalizationActionType.ConvertToTemplate => "Convert to template",
                _ => "Do nothing"
            };
        }

        public static ImageFinalizationActionType ConvertImageFinalizationActionToEnum(this string value)
        {
            // Matching is exact and case-sensitive. Null, "store disk" or any other unknown text
            // yields DoNothing.
            return value switch
            {
                "Do nothing" => ImageFinalizationActionType.DoNothing,
                "Store disk" => ImageFinalizationActionType.StoreDisk,
                "Convert to template" => ImageFinalizationActionType.ConvertToTemplate,
                _ => ImageFinalizationActionType.DoNothing
            };
        }
    }
}
