/*
 * Moves a whole environment as a zip archive holding Environment.xml (the environment record) and
 * the environment's folder under environment/. Export writes the archive to a temp file and
 * returns a read stream that deletes that file when closed. Import reads the first .amenv file in
 * the upload's temp folder, deserializes the record, extracts the folder and only then registers
 * the environment.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.XmlPersistor;

namespace AM.Data.Manager.Export
{
    public interface IEnvironmentExportService
    {
        Stream ExportToTemp(Guid environmentId);

        Task<AmEnvironment> ImportFromTemp(Guid uploadId, IProgress<IProgressInfo> progress);
    }

    /// <summary>
    /// Exports an environment (its record and its folder) to an .amenv archive, and imports one.
    /// </summary>
    public class EnvironmentExportService : IEnvironmentExportService
    {
        private const string EnvironmentEntry = "Environment.xml";
        private const string FolderEntry = "environment/";

        public Stream ExportToTemp(Guid environmentId)
        {
            // An unknown id fails here, before any temp file is created.
            var environment = AmRepository.GetDtapRepository().GetEnvironment(environmentId)
                              ?? throw new ArgumentException($"Environment {environmentId} does not exist.");
            var archive = AmTemp.NewTempFile(Guid.NewGuid() + ".amenv");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                EnvironmentXmlRepository.Write(zip, EnvironmentEntry, environment);
                EnvironmentXmlRepository.AddFolder(zip, EnvironmentXmlRepository.GetEnvironmentFolder(environmentId), FolderEntry);
            }

            // The caller owns this stream; disposing it removes the temp archive.
            return new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        }

        public Task<AmEnvironment> ImportFromTemp(Guid uploadId, IProgress<IProgressInfo> progress)
        {
            return Task.Run(() =>
            {
                // First throws when the upload folder holds no .amenv file; if there are several,
                // the first one enumerated is used.
                var archive = Directory.EnumerateFiles(AmTemp.GetTempPath(uploadId.ToString()), "*.amenv").First();
                using var zip = ZipFile.OpenRead(archive);
                AmEnvironment environment;
                using (var entry = zip.GetEntry(EnvironmentEntry).Open())
                {
                    environment = (AmEnvironment)new System.Xml.Serialization.XmlSerializer(typeof(AmEnvironment)).Deserialize(entry);
                }

                var repository = AmRepository.GetDtapRepository();
                // An id already in use on this server is replaced by a new one, so importing the
                // same archive twice creates a copy instead of overwriting, and the folder is
                // extracted under the final id.
                if (repository.GetEnvironment(environment.Id) != null)
                {
                    environment.Id = Guid.NewGuid();
                }

                EnvironmentXmlRepository.ExtractFolder(zip, FolderEntry, EnvironmentXmlRepository.GetEnvironmentFolder(environment.Id), progress);

                // Registration comes last, so a failed extraction throws before any environment
                // record is added.
                repository.AddEnvironment(environment);
                return environment;
            });
        }
    }
}
