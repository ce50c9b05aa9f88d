using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace AutomationMachine.Data.Configuration
{
    /// <summary>
    /// Another AM server that this one talks to. Its address is one value, read as Address, Url and Uri.
    /// </summary>
    public class AmServer
    {
        public Guid Id { get; set; }

        public string Address { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public string Url => Address?.TrimEnd('/');

        [XmlIgnore]
        [JsonIgnore]
        public Uri Uri => new Uri(Url);
    }
}
