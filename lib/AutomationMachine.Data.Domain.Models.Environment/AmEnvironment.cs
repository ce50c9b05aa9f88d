/*
 * Models an environment and its tenant. AmEnvironment holds an environment's settings and a link
 * to its parent tenant, and AmDtapChain holds the tenant's environments. AmEnvironments limits how
 * many environments of each type one tenant may hold. Cloning resets the version and parent and
 * records the source id. Adding to the list does not set Parent; only SetParent does. Name and
 * Prefix rules run through BusinessBase validation.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Validation;
using AutomationMachine.Data.BusinessObjects.Validation.Rules;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;

namespace AutomationMachine.Data.Domain.Models.Environment
{
    /// <summary>
    /// An environment of AM, kept in the DTAP file of the central folder.
    /// </summary>
    public partial class AmEnvironment : BusinessBase
    {
        /// <summary>
        /// The shared start of template environment ids: any non-empty id beginning with it counts
        /// as a template.
        /// </summary>
        private const string TemplatePrefix = "00000000-0000-0000-0000-";

        public static readonly Guid TemplateEnvironmentId = new Guid(TemplatePrefix + "000000000001");

        public string Prefix { get; set; }

        public string Description { get; set; }

        public EnvironmentType Type { get; set; }

        public bool IsReportingEnabled { get; set; }

        public AMVersion Version { get; set; } = new AMVersion(1, null);

        /// <summary>
        /// Not written to XML; only SetParent and Clone change it.
        /// </summary>
        [XmlIgnore]
        public AmDtapChain Parent { get; private set; }

        /// <summary>
        /// The environment that this one was cloned from; its data is copied when this one is added.
        /// </summary>
        [XmlIgnore]
        public Guid ClonedFrom { get; private set; }

        /// <summary>
        /// Looks the environment up through the DTAP repository on every call; nothing is cached
        /// here.
        /// </summary>
        public static AmEnvironment GetAmEnvironment(Guid environmentId)
        {
            return AmRepository.GetDtapRepository().GetEnvironment(environmentId);
        }

        public static bool IsTemplateEnvironmentGuid(string id)
        {
            // Guid.ToString gives lower-case text with hyphens, which this all-digit prefix
            // matches. Guid.Empty also starts with the prefix, so it is excluded explicitly.
            // Strings that do not parse return false.
            return Guid.TryParse(id, out var guid) && guid != Guid.Empty &&
                   guid.ToString().StartsWith(TemplatePrefix);
        }

        public AmEnvironment Clone()
        {
            // MemberwiseClone is shallow, so reference members such as EnvironmentInfo stay shared
            // with the source, while Version is replaced below.
            var clone = (AmEnvironment)MemberwiseClone();
            clone.Version = new AMVersion(1, null);
            clone.Parent = null;
            // The clone still has the source's Id, because MemberwiseClone copied it, until a
            // caller changes it.
            clone.ClonedFrom = Id;
            return clone;
        }

        public void SetParent(AmDtapChain dtapChain)
        {
            Parent = dtapChain;
        }

        protected override List<IValidator> GetCustomRules()
        {
            // Environment names reject the listed symbols; prefixes reject the same set plus a
            // space.
            return new List<IValidator>
            {
                new Validator(nameof(Name), new RequiredRule()),
                new Validator(nameof(Name), new InvalidSymbolsRule("/\\[]:;|=+*?<>@\"")),
                new Validator(nameof(Prefix), new InvalidSymbolsRule("/\\[]:;|=+*?<>@\" "))
            };
        }
    }

    /// <summary>
    /// A tenant: a chain of Development, Test, Acceptance and Production environments.
    /// </summary>
    public class AmDtapChain
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public AmEnvironments Environments { get; } = new AmEnvironments();

        /// <summary>
        /// Starts with a new random id and an empty environment list.
        /// </summary>
        public static AmDtapChain NewAmDtapChain()
        {
            return new AmDtapChain { Id = Guid.NewGuid() };
        }
    }

    public class AmEnvironments : List<AmEnvironment>
    {
        /// <summary>
        /// Checks only for a duplicate id. Type limits are not applied here, unlike in
        /// CanAddEnvironment.
        /// </summary>
        public bool TryAdd(AmEnvironment environment)
        {
            if (Exists(e => e.Id == environment.Id))
            {
                return false;
            }

            Add(environment);
            return true;
        }

        /// <summary>
        /// A tenant holds any number of Development and Test environments, and at most one Acceptance and one Production.
        /// </summary>
        public void CanAddEnvironment(AmEnvironment environment)
        {
            // Signals refusal by throwing, so an add is allowed only when no exception escapes.
            if (Exists(e => e.Id == environment.Id))
            {
                throw new ValidationException($"Environment \"{environment.Name}\" is already part of this tenant.");
            }

            // Reuses the type limit, so adding and updating follow the same rule.
            CanUpdateEnvironment(environment);
        }

        public void CanUpdateEnvironment(AmEnvironment environment)
        {
            // Types at or after Acceptance in the enum's order are limited to one per tenant. The
            // environment's own id is skipped, so updating it without changing its type passes.
            // Example: adding a second Production throws, while a second Test passes.
            if (environment.Type >= EnvironmentType.Acceptance &&
                Exists(e => e.Id != environment.Id && e.Type == environment.Type))
            {
                throw new ValidationException($"The tenant already has a {environment.Type} environment.");
            }
        }
    }
}
