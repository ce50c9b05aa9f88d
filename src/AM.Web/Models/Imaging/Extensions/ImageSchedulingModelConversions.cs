/*
 * Formats scheduling values as AM variable values: a DateTime as text, and a TaskRegularity as a
 * list variable that offers OneTime, Daily and Weekly.
 */
using System;
using AM.Data.Manager.Images.Scheduling;
using AutomationMachine.Data.Types;
using System.Collections.Generic;
using AutomationMachine.Data.BusinessObjects;

namespace AM.Web.Models.Imaging.Extensions
{
    public static class ImageSchedulingModelConversions
    {
        public static string ToAmVariableValue(this DateTime dateTime)
        {
            // HH gives a 24-hour clock, and seconds and fractions are dropped.
            return dateTime.ToString("yyyy-MM-dd HH:mm");
        }

        public static List ToAmVariableValue(this TaskRegularity regularity)
        {
            // Value is the enum name, so it matches one of the PossibleValues only for the three
            // listed members.
            return new List()
            {
                PossibleValues = new List<string>()
                {
                    TaskRegularity.OneTime.ToString(),
                    TaskRegularity.Daily.ToString(),
                    TaskRegularity.Weekly.ToString()
                },
                Value = regularity.ToString()
            };
        }
    }
}
