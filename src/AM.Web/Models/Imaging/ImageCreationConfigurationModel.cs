/*
 * Flattens AD, local admin and vCenter settings into one model, built in layers. The two-argument
 * constructor copies the AD and local admin fields. The three-argument constructor chains to it
 * and then adds the vCenter fields. A null source leaves its fields at their defaults.
 */
using AM.Web.Models.Imaging.Configuration;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Imaging
{
    public class ImageCreationConfigurationModel
    {
        /// <summary>
        /// String fields start empty, not null, so a section whose source was null still reads as
        /// empty text.
        /// </summary>
        public string ServiceAccount { get; set; } = string.Empty;
        public string ServiceAccountPassword { get; set; } = string.Empty;
        public string RootOu { get; set; } = string.Empty;
        public string DomainFqdn { get; set; } = string.Empty;
        public string LocalAdminAccount { get; set; } = string.Empty;
        public string LocalAdminPassword { get; set; } = string.Empty;
        public string VCenterPassword { get; set; } = string.Empty;
        public string VCenterUser { get; set; } = string.Empty;
        public string VCenterServer { get; set; } = string.Empty;
        public bool VCenterAcceptAllCertificates { get; set; }

        public bool IsServiceAccountPasswordSet { get; set; }
        public bool IsVCenterPasswordSet { get; set; }

        public string ImageLocationPath { get; set; }

        public ImageSchedulingConfigurationModel ImageSchedulingConfiguration { get; set; }

        public ImageCreationConfigurationModel()
        {
        }

        public ImageCreationConfigurationModel(AdConfigurationDto model, Credentials localAdminCredentials)
        {
            // The password is copied exactly as the DTO holds it. A DTO made by
            // FromAdConfigurationModel carries an empty password, and IsServiceAccountPasswordSet
            // tells whether one exists.
            if (model != null)
            {
                ServiceAccount = model.ServiceAccount;
                ServiceAccountPassword = model.ServiceAccountPassword;
                RootOu = model.RootOu;
                DomainFqdn = model.DomainFqdn;
                IsServiceAccountPasswordSet = model.IsServiceAccountPasswordSet;
            }

            // With null credentials, the local admin account and password stay empty strings.
            if (localAdminCredentials != null)
            {
                LocalAdminAccount = localAdminCredentials.UserName;
                LocalAdminPassword = localAdminCredentials.Password;
            }
        }

        public ImageCreationConfigurationModel(AdConfigurationDto model, Credentials localAdminCredentials, VCenterConfigurationDto vCenterConfigDto) : this(model, localAdminCredentials)
        {
            // When vCenterConfigDto is null, the vCenter strings stay empty and both vCenter flags
            // stay false. The DTO's ImageLocation is never copied into this model.
            if (vCenterConfigDto != null)
            {
                VCenterUser = vCenterConfigDto.ServiceAccount;
                VCenterPassword = vCenterConfigDto.ServiceAccountPassword;
                VCenterServer = vCenterConfigDto.Server;
                VCenterAcceptAllCertificates = vCenterConfigDto.AcceptAllCertificates;
                IsVCenterPasswordSet = vCenterConfigDto.IsServiceAccountPasswordSet;
            }
        }
    }
}
