/*
 * Defines the plain value types that AM objects and variables use: an id with a name, credentials,
 * a value picked from a list, file, folder and password values, an Active Directory distinguished
 * name, and records of imported files and folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutomationMachine.Data.Types
{
    public class AMObject
    {
        public AMObject()
        {
        }

        public AMObject(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class Credentials
    {
        public Credentials()
        {
        }

        public Credentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// A value chosen from a list of possible values.
    /// </summary>
    public class List
    {
        public List()
        {
        }

        public List(IEnumerable<string> possibleValues, string value)
        {
            // A null sequence becomes an empty list. ToList copies the values, so later changes to
            // the source sequence do not show here.
            PossibleValues = possibleValues?.ToList() ?? new List<string>();
            Value = value;
        }

        /// <summary>
        /// Starts as an empty list, so the parameterless constructor leaves no null here unless a
        /// caller sets one.
        /// </summary>
        public List<string> PossibleValues { get; set; } = new List<string>();

        public string Value { get; set; }

        public override string ToString()
        {
            // Returns the chosen value alone, which may be null.
            return Value;
        }
    }

    public class File
    {
        public string Path { get; set; }
    }

    public class Folder
    {
        public string Path { get; set; }
    }

    public class AMPassword
    {
        public string Password { get; set; }
    }

    public class ActiveDirectoryObject
    {
        public string DistinguishedName { get; set; }
    }

    /// <summary>
    /// A file or folder that was imported into the central folder of an environment, for a package or a plugin.
    /// </summary>
    public class ImportedFileSystemObject
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid PackageGuid { get; set; }
    }

    /// <summary>
    /// Adds an extension filter. ImportedFolder adds nothing, so the subtype alone tells a file
    /// from a folder.
    /// </summary>
    public class ImportedFile : ImportedFileSystemObject
    {
        public string ExtensionFilter { get; set; }
    }

    public class ImportedFolder : ImportedFileSystemObject
    {
    }
}
