/*
 * Base types for business objects: id and name interfaces, a plain id holder, and BusinessBase.
 * BusinessBase runs the validators that a subclass supplies through GetCustomRules and reports the
 * ones that fail. BusinessObject<T> adds the create, fetch, update and delete hooks that a
 * concrete type must implement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AutomationMachine.Data.BusinessObjects.Validation;

namespace AutomationMachine.Data.BusinessObjects
{
    public interface IIdObject
    {
        Guid Id { get; }
    }

    public interface IBusinessObject : IIdObject
    {
        string Name { get; }
    }

    public class IdObject : IIdObject
    {
        public IdObject()
        {
        }

        public IdObject(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; set; }
    }

    /// <summary>
    /// A business object that checks its rules before it is saved.
    /// </summary>
    public abstract class BusinessBase : IBusinessObject
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The environment that the object belongs to.
        /// </summary>
        [XmlIgnore]
        public IdObject EnvironmentInfo { get; set; }

        /// <summary>
        /// Subclasses override this to add their validators. The base returns none, so an object
        /// without an override is always valid.
        /// </summary>
        protected virtual List<IValidator> GetCustomRules()
        {
            return new List<IValidator>();
        }

        /// <summary>
        /// Builds the validators anew on each call, runs each one against this object, and keeps
        /// only the results that carry messages.
        /// </summary>
        public IList<BrokenRule> GetBrokenRules()
        {
            return GetCustomRules().Select(v => v.Validate(this))
                                   .Where(r => !r.ValidationResult.IsValid)
                                   .ToList();
        }

        /// <summary>
        /// Runs every validator again, so calling both this and GetBrokenRules validates twice.
        /// </summary>
        public bool IsValid()
        {
            return !GetBrokenRules().Any();
        }
    }

    /// <summary>
    /// T is the concrete subclass itself, which lets the base refer to its own derived type.
    /// </summary>
    public abstract class BusinessObject<T> : BusinessBase where T : BusinessObject<T>
    {
        protected abstract void DeleteInObject(Criteria obj);

        protected abstract DataPortalResult UpdateInObject(object obj, Guid environmentId);

        protected abstract DataPortalResult FetchInObject(Criteria obj);

        protected abstract DataPortalResult CreateInObject(object obj, Guid environmentId);
    }
}
