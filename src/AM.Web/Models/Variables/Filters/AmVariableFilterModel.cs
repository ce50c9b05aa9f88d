/*
 * Filter entry for a variable: an expression with a priority and the value it carries, plus the
 * variable type copied from its owning variable.
 */
using AM.Web.Models.Imaging;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models;
using System;
namespace AM.Web.Models.Variables.Filters
{
    public class AmVariableFilterModel
    {
        public Guid Id { get; set; }
        public string FilterExpression { get; set; }
        public int Priority { get; set; }
        public AmVariableType Type { get; set; }
        public object Value { get; set; }        
    }
}
