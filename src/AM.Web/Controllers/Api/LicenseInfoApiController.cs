/*
 * Reports and updates the product license for signed-in users under api/licensing. A shared helper
 * turns the license manager's CheckLicense outcome into a CheckLicenseResponse by catching
 * AmLicenseException. Both the plain check and the initial check reuse that helper, and the
 * initial check also adds grace-period details. Uploading saves the posted file to a temp path,
 * applies it, then reads it back to return its details.
 */
using AM.Web.Models.Licensing;
using AM.Web.Utilities;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.Licensing.AMLicenseReader;
using AutomationMachine.Licensing.AMLicenseReader.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/licensing")]
    public class LicenseInfoApiController : Controller
    {
        private readonly ILicenseManager _licenseManager;

        public LicenseInfoApiController(ILicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
        }

        [HttpGet]
        [Route("initialCheck")]
        public IActionResult GetInitialLicenseCheck()
        {
            var currentLicense = _licenseManager.GetCurrentLicense();
            var gracePeriod = _licenseManager.GetCurrentGracePeriod();
            
            var initialLicenseCheck = new InitialLicenseCheck();

            // Grace details are reported only when the license says it is in grace and the
            // remaining period is positive; a period of 0 leaves IsGracePeriod false.
            if (currentLicense.IsGracePeriod && gracePeriod > 0)
            {
                initialLicenseCheck.IsGracePeriod = true;
                initialLicenseCheck.GracePeriodDuration = gracePeriod;
            }

            var licenseCheckResponse = GetCheckLicenseResponse();
            // Any status other than Valid marks the license invalid and carries the checker's
            // message.
            if (licenseCheckResponse.Status != LicenseWebStatus.Valid)
            {
                initialLicenseCheck.IsInvalidLicense = true;
                initialLicenseCheck.LicensingMessage = licenseCheckResponse.LicensingMessage;
            }

            return new JsonResult(initialLicenseCheck);
        }

        [HttpGet]
        [Route("checkLicense")]
        public IActionResult CheckLicense()
        {
            var response = GetCheckLicenseResponse();
            return new JsonResult(response);
        }

        /// <summary>
        /// Only AmLicenseException is caught: its FaultType is converted to a web status and its
        /// message kept. A passing check leaves the response as newly constructed, and any other
        /// exception propagates to the caller.
        /// </summary>
        private CheckLicenseResponse GetCheckLicenseResponse()
        {
            var result = new CheckLicenseResponse();

            try
            {
                _licenseManager.CheckLicense();
            }
            catch (AmLicenseException exception)
            {
                result.Status = WebLicensingConverter.ToLicenseWebStatus(exception.FaultType);
                result.LicensingMessage = exception.Message;
            }

            return result;
        }

        [HttpGet]
        [Route("getLicense")]
        public IActionResult GetCurrentLicense()
        {
            var licenseDetails = _licenseManager.GetCurrentLicense();
            var result = WebLicensingConverter.ToLicenseWebModel(licenseDetails);

            return new JsonResult(result);
        }

        [HttpPost]
        [Route("uploadLicense")]
        public IActionResult UploadLicense()
        {
            string filePath;
            IFormFile file;

            try
            {
                // Reading Request.Form throws InvalidOperationException when the request is not a
                // form post; that is rethrown as a plain Exception with a readable message.
                file = Request.Form.Files[0];
            }
            catch (InvalidOperationException)
            {
                throw new Exception("License file wasn't selected.");
            }

            // The license is applied from the saved file first and then read again from the same
            // path, so the response describes the file just uploaded.
            filePath = UploadUtilities.PersistFormFileToTemp(file);
            _licenseManager.ApplyLicense(filePath);
            var license = _licenseManager.ReadLicense(filePath);
            var result = WebLicensingConverter.ToLicenseWebModel(license);

            return new JsonResult(result);
        }
    }
}
