/*
 * Exposes SCCM endpoints for four tasks: fetching the connection info for a collection, listing
 * programs, and converting programs into AM packages one at a time or in bulk. Each "Smpl" GET
 * route builds the request model from its route segments. It then calls the matching POST
 * overload, so both routes share one code path and return the same JSON. All real work goes to the
 * injected conversion service.
 */
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.SccmConnector.Exceptions;
using AM.Web.Models.Imaging.PartialObjects;
using AM.Web.Models.Sccm;
using AM.Web.Models.Utilities;
using AM.Web.Services.Sccm;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AutomationMachine.Data;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/sccm")]
    public class SccmApiController : Controller
    {
        private readonly ISccmConversionService _sccmConversionService;

        public SccmApiController(ISccmConversionService sccmConversionService)
        {
            _sccmConversionService = sccmConversionService;
        }

        [Route("getSccmCredentialsSmpl/{environmentId}/{collectionId}")]
        [HttpGet]
        public IActionResult GetSccmCredentials(string environmentId, string collectionId)
        {
            // Both route strings go through GuidUtilities.ParseGuid and are wrapped in the same
            // identifier that the POST body binds to.
            CollectionIdentifier collection = new CollectionIdentifier()
            {
                CollectionId = GuidUtilities.ParseGuid(collectionId),
                EnvironmentId = GuidUtilities.ParseGuid(environmentId)
            };
            // This calls the body-based overload directly rather than redirecting, so the response
            // is produced in this same request.
            return GetSccmCredentials(collection);
        }

        [Route("getSccmCredentials")]
        [HttpPost]
        public IActionResult GetSccmCredentials([FromBody]CollectionIdentifier collectionIdentifier)
        {
            SccmConnectionInfo serverInfo = _sccmConversionService.GetServerConnectionInfo(collectionIdentifier);
            return new JsonResult(serverInfo);
        }

        [Route("getAllProgramsSmpl/{environmentId}")]
        [HttpGet]
        public IActionResult GetAllSccmPrograms(string environmentId)
        {
            // Only the environment is set and no collection id is given. The server, user and
            // password for the program query all come from the connection info this call returns.
            SccmConnectionInfo serverInfo = _sccmConversionService.GetServerConnectionInfo(new CollectionIdentifier() { EnvironmentId = GuidUtilities.ParseGuid(environmentId) });
            var settings = new SccmProgramsQuerySettings()
            {
                User = serverInfo.User,
                Password = serverInfo.Password,
                Server = serverInfo.Server,
                EnvironmentId = environmentId
            };
            return GetAllSccmPrograms(settings);
        }

        [Route("getAllPrograms")]
        [HttpPost]
        public IActionResult GetAllSccmPrograms([FromBody]SccmProgramsQuerySettings connectionInfo)
        {
            SccmProgramsModel programsModel;
            // The two connector exceptions are replaced by a plain Exception with a fixed message.
            // Any other exception from the service propagates as thrown.
            try
            {
                programsModel = _sccmConversionService.GetSccmPackages(connectionInfo, true);
            }
            catch (SccmServerConnectionException serverConnectionException)
            {
                throw new System.Exception("Cannot connect to remote server");
            }
            catch (InvalidServerConfigurationException confExc)
            {
                throw new System.Exception("Sccm server configuration is not correct");
            }

            return new JsonResult(programsModel);
        }

        [Route("convertToAmPackageSmpl/{environmentId}/{packageId}/{uniqueId}/{displayName}")]
        [HttpGet]
        public IActionResult ConvertSccmProgramToAmPackage(string environmentId, string packageId,
            string uniqueId, string displayName)
        {
            // Route values are copied into the model unchanged, as strings, so the POST overload
            // receives exactly what the URL carried.
            RootedSccmProgramModel rootedSccmProgramModel = new RootedSccmProgramModel()
            {
                EnvironmentId = environmentId,
                DisplayName = displayName,
                PackageId = packageId,
                UniqueId = uniqueId
            };

            return ConvertSccmProgramToAmPackage(rootedSccmProgramModel);
        }

        [Route("convertToAmPackage")]
        [HttpPost]
        public IActionResult ConvertSccmProgramToAmPackage([FromBody]RootedSccmProgramModel rootedSccmProgramModel)
        {
            AmVariablesContainerModel newPackage = _sccmConversionService.ConvertSccmProgramToAmPackage(rootedSccmProgramModel);
            return new JsonResult(newPackage);
        }

        [Route("convertToAmPackageBulk")]
        [HttpPost]
        public  IActionResult ConvertSccmProgramToAmPackageInBulk([FromBody] RootedSccmProgramModelCollection rootedSccmProgramModelsCollection)
        {
            // Each model is converted in input order with one service call, so the result list
            // lines up index for index with the request. ToList runs every conversion before the
            // response is built. An exception from any item ends the request with no partial
            // results. An empty collection yields an empty JSON array.
            List<AmVariablesContainerModel> conversionsResults = rootedSccmProgramModelsCollection.RootedSccmProgramModels
                .Select(prm =>
                {
                    return _sccmConversionService.ConvertSccmProgramToAmPackage(prm);
                }).ToList();
            
            return new JsonResult(conversionsResults);
        }
    }
}
