/*
 * Holds the latest and minimum version strings, which VersionManager parses with System.Version
 * before storing them.
 */
using System;
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebResponse
{
    class VersionResponse
    {
        [DeserializeAs(Name = "version")]
        public string Version { get; set; }
        
        [DeserializeAs(Name = "minimum_version")]
        public string MinimumVersion { get; set; }
    }
}
