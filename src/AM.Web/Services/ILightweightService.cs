/*
 * Lists business placeholder items, either every object of one type in an environment given by
 * string id, or the environments themselves.
 */
using AutomationMachine.Data.Api;
using AutomationMachine.Data.BusinessObjects;
using System.Collections.Generic;

namespace AM.Web.Services
{
    public interface ILightweightService
    {
        IEnumerable<IBusinessPlaceholderItem> GetAllObjectsByType(AmObjectType objectType, string environmentId);
        IEnumerable<IBusinessPlaceholderItem> GetEnvironments();
    }
}
