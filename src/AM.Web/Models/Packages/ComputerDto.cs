/*
 * Minimal computer reference, holding only an id and a name, as listed in
 * CollectionDetailsDto.Computers.
 */
using System;
using AutomationMachine.Data.BusinessObjects;

namespace AM.Web.Models.Packages
{
    public class ComputerDto 
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
