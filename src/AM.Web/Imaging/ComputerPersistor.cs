/*
 * Creates and saves a new computer record in an environment, naming it from a requested base. The
 * base is trimmed and its spaces and dots become hyphens. GetComputerName then appends the lowest
 * numeric suffix not already used by a computer in that environment.
 */
using System;
using System.Linq;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.BusinessObjects.Dependencies;

namespace AM.Web.Imaging
{
    public class ComputerPersistor
    {
        public AmComputer CreateComputer(Guid environmentId, Guid collectionId, string preferredComputerName)
        {
            var computer = AmComputer.NewAmComputer(environmentId);
            computer.CollectionId = collectionId;
            computer.Name = GetComputerName(environmentId, ValidateComputerNameBase(preferredComputerName));

            computer.Save();

            return computer;
        }

        private static string ValidateComputerNameBase(string computerNameBase)
        {
            return computerNameBase.Trim().Replace(' ', '-').Replace('.', '-');
        }

        public string GetComputerName(Guid environmentId, string nameBase)
        {
            var computers = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId)
                .Repository.GetAllComputers();

            var computerIndex = 0;

            string SuggestedComputerName(int index) => $"{nameBase}-{index}";

            // Suffix 0 is tried first, so the bare base is never returned. Example: with "img-0"
            // and "img-1" taken, the loop stops at 2 and returns "img-2".
            while (computers.Any(n => n.Name == SuggestedComputerName(computerIndex)))
            {
                computerIndex++;
            }

            return SuggestedComputerName(computerIndex);
        }
    }
}
