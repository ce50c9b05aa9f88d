/*
 * Models variables: the typed values owned by plugins and packages, the per-action variables built
 * from template fields, and the overrides that packages and collections keep. Values are held as
 * object and persisted through StoredValue string properties that XmlSerializer writes under the
 * element names Type and Value, converting on read with the variable's Type. A variable's scope is
 * Private or Global, and ChangeGlobality keeps that scope in step with whichever list of its
 * Package holds it. Overrides copy a variable's identity and value and point back to their owner
 * through SetParent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AutomationMachine.Data.BusinessObjects;

namespace AutomationMachine.Data.Domain.Models
{
    public enum VariableScope
    {
        Private,
        Global,
        Shared,
        Static
    }

    /// <summary>
    /// Immutable wrapper: Value is set once by the constructor.
    /// </summary>
    public class VariableValue
    {
        public VariableValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public interface IVariable
    {
        Guid Id { get; }

        string Name { get; }

        string Description { get; }

        string FriendlyName { get; }

        Type Type { get; }

        VariableValue VariableValue { get; }
    }

    /// <summary>
    /// These members hide those of IVariable; AmVariable's public properties implement both
    /// interfaces, and Description and FriendlyName become settable here.
    /// </summary>
    public interface IAmVariable : IVariable
    {
        new Guid Id { get; }

        Guid OriginId { get; }

        object Value { get; set; }

        new string Description { get; set; }

        new string FriendlyName { get; set; }

        List<AmVariableFilter> VariableFilters { get; }
    }

    public class AmVariableFilter
    {
        /// <summary>
        /// Needed by XmlSerializer, which creates objects through a parameterless constructor.
        /// </summary>
        public AmVariableFilter()
        {
        }

        public AmVariableFilter(IParent parent, string filterExpression, object value, int priority)
        {
            // Each filter made this way gets a fresh id.
            Id = Guid.NewGuid();
            FilterExpression = filterExpression;
            Value = value;
            Priority = priority;
        }

        public Guid Id { get; set; }

        public string FilterExpression { get; set; }

        public int Priority { get; set; }

        [XmlIgnore]
        public object Value { get; set; }

        /// <summary>
        /// Value is read back without a type, unlike AmVariable.StoredValue, which passes its Type.
        /// </summary>
        [XmlElement("Value")]
        public string StoredValue
        {
            get => Data.StoredValue.Write(Value);
            set => Value = Data.StoredValue.Read(value, null);
        }
    }

    /// <summary>
    /// A variable of a plugin or a package: a named, typed value. OriginId is the id of the plugin or package that owns it.
    /// </summary>
    public partial class AmVariable : IAmVariable, IParent
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string FriendlyName { get; set; }

        public string Description { get; set; }

        public Guid OriginId { get; set; }

        public VariableScope VariableScope { get; set; }

        [XmlIgnore]
        public Type Type { get; set; }

        /// <summary>
        /// Type is persisted as a name through StoredValue.TypeName and restored with TypeOf.
        /// </summary>
        [XmlElement("Type")]
        public string StoredType
        {
            get => Data.StoredValue.TypeName(Type);
            set => Type = Data.StoredValue.TypeOf(value);
        }

        [XmlIgnore]
        public object Value { get; set; }

        /// <summary>
        /// The setter converts with the current Type, so Type must already be set when it runs;
        /// StoredType is declared above it.
        /// </summary>
        [XmlElement("Value")]
        public string StoredValue
        {
            get => Data.StoredValue.Write(Value);
            set => Value = Data.StoredValue.Read(value, Type);
        }

        public List<AmVariableFilter> VariableFilters { get; set; } = new List<AmVariableFilter>();

        public List<Scope> OverrideRules { get; set; } = new List<Scope>();

        /// <summary>
        /// A new wrapper on each access, holding Value as it is at that moment.
        /// </summary>
        [XmlIgnore]
        public VariableValue VariableValue => new VariableValue(Value);

        /// <summary>
        /// The package that holds the variable, which moves it between its private and global variables.
        /// </summary>
        [XmlIgnore]
        public AmPackage Package { get; set; }

        public static AmVariable NewAmVariable(Guid environmentId)
        {
            // New variables start private, with only an id set.
            return new AmVariable { Id = Guid.NewGuid(), VariableScope = VariableScope.Private };
        }

        public void ChangeGlobality(bool isGlobal)
        {
            // Example: for a private variable of a package, ChangeGlobality(true) sets the scope
            // to Global, removes the variable from PrivateVariables and appends it to
            // GlobalVariables. With Package null, only the scope changes.
            VariableScope = isGlobal ? VariableScope.Global : VariableScope.Private;
            if (Package != null)
            {
                // Removing from both lists first leaves the variable in one list whichever list
                // held it, and avoids a second entry when it is already in the target.
                Package.GlobalVariables.Remove(this);
                Package.PrivateVariables.Remove(this);
                (isGlobal ? Package.GlobalVariables : Package.PrivateVariables).Add(this);
            }
        }
    }

    /// <summary>
    /// A variable of an action: one field of the action item's template, filled in.
    /// </summary>
    public class AmActionItemVariable : AmVariable
    {
        public bool IsRequired { get; set; }

        public int DisplayOrderNumber { get; set; }
    }

    /// <summary>
    /// The value that a package or collection gives to a variable of a plugin or package: it has the variable's id
    /// and, as every variable, the id of the variable's owner as OriginId.
    /// </summary>
    public partial class AmOverriddenVariable : AmVariable
    {
        public Scope Scope { get; set; }

        /// <summary>
        /// Clone sets this to the id of the new collection that owns the override.
        /// </summary>
        public Guid ScopeElementId { get; set; }

        public Guid ParentId { get; set; }

        /// <summary>
        /// Only SetParent sets it, together with ParentId; it is not serialized, so after reading
        /// only ParentId holds the link.
        /// </summary>
        [XmlIgnore]
        public IParent Parent { get; private set; }

        public static AmOverriddenVariable OverrideVariable(IAmVariable variable)
        {
            // Copies identity, owner id, names, type and value. VariableScope is not copied, so it
            // is Private, the enum's default; filters and override rules start empty, and Scope,
            // ScopeElementId and the parent are left to the caller.
            return new AmOverriddenVariable
            {
                Id = variable.Id,
                OriginId = variable.OriginId,
                Name = variable.Name,
                FriendlyName = variable.FriendlyName,
                Description = variable.Description,
                Type = variable.Type,
                Value = variable.Value
            };
        }

        public void SetParent(IParent parent)
        {
            Parent = parent;
            // parent must not be null.
            ParentId = parent.Id;
        }
    }

    public class AmVariables : List<AmVariable>
    {
        public AmVariables()
        {
        }

        public AmVariables(IEnumerable<AmVariable> variables) : base(variables)
        {
        }

        public AmVariable GetItem(Guid id)
        {
            // The first variable with the id, or null when none matches.
            return this.FirstOrDefault(v => v.Id == id);
        }
    }

    public interface IAmVariablesContainer
    {
        IEnumerable<AmVariable> GlobalVariables { get; }

        IEnumerable<AmVariable> PrivateVariables { get; }
    }
}
