/*
 * Plain data classes that Json.NET fills from JSON describing a base station, its transmitters,
 * their probes and each probe's measured values; they hold no logic and are only populated and
 * read. Collections arrive as JSON objects whose member names become the string keys of the
 * Dictionary properties. A member absent from the JSON leaves its property at its default, which
 * is null for those dictionaries and arrays.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EEHxComm
{
    /// <summary>
    /// No member carries a JsonProperty attribute, so each property binds to the JSON member of the
    /// same name; Json.NET matches names case-insensitively when reading.
    /// </summary>
    public class EE240BaseStation
    {
        public string serNrBase { get; set; }
        public string model { get; set; }
        public string webSrvFW { get; set; }
        public string controlFW { get; set; }
        public int upTimeSecs { get; set; }
        public int alertCodeTM { get; set; }
        public int alertCodeOutputs { get; set; }
        public int alertCodeModbus { get; set; }
        public int numberTM { get; set; }
        public int numberRT { get; set; }
    }

    /// <summary>
    /// Holds the object under a "transmitters" member; each key of that object becomes a dictionary
    /// key and its value one EE240Transmitter.
    /// </summary>
    public class EE240Transmitters
    {
        public Dictionary<string, EE240Transmitter> transmitters { get; set; }
    }

    public class EE240Transmitter
    {
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("alertCode")]
        public long alertCode { get; set; }
        /// <summary>
        /// The JSON names here differ from the property names only in letter case, as with
        /// versionFWMajor and versionFWMinor below.
        /// </summary>
        [JsonProperty("versionHW")]
        public long versionHw { get; set; }
        [JsonProperty("versionFWMajor")]
        public long versionFwMajor { get; set; }
        [JsonProperty("versionFWMinor")]
        public long versionFwMinor { get; set; }
        [JsonProperty("versionRadio")]
        public string versionRadio { get; set; }
        [JsonProperty("devType")]
        public long devType { get; set; }
        [JsonProperty("voltBattery")]
        public double voltBattery { get; set; }
        [JsonProperty("voltE2Bus")]
        public double voltE2Bus { get; set; }
        [JsonProperty("upTime")]
        public long upTime { get; set; }
        [JsonProperty("rssiPct")]
        public long rssiPct { get; set; }
        [JsonProperty("rssiVal")]
        public long rssiVal { get; set; }
        [JsonProperty("ataiRetries")]
        public long ataiRetries { get; set; }
        [JsonProperty("totalTxDur")]
        public long totalTxDur { get; set; }
        [JsonProperty("age")]
        public long age { get; set; }
        [JsonProperty("updateIntervalSecs")]
        public long updateIntervalSecs { get; set; }
        [JsonProperty("updateIntervalSecsNew")]
        public long updateIntervalSecsNew { get; set; }
        /// <summary>
        /// Filled from a JSON array of strings; nothing in this class links these entries to an
        /// EE240Probe object.
        /// </summary>
        [JsonProperty("probes")]
        public string[] probes { get; set; }

    }

    public class EE240Probes
    {
        public Dictionary<string, EE240Probe> probes { get; set; }
    }

    /// <summary>
    /// Here the attributes map camelCase JSON names onto PascalCase properties.
    /// </summary>
    public class EE240Probe
    {
        [JsonProperty("alertCode")]
        public long AlertCode { get; set; }

        [JsonProperty("nE2PortPos")]
        public long NE2PortPos { get; set; }

        [JsonProperty("probeType")]
        public long ProbeType { get; set; }

        [JsonProperty("probeSubType")]
        public long ProbeSubType { get; set; }

        [JsonProperty("serNrTransmitter")]
        public string SerNrTransmitter { get; set; }

        [JsonProperty("age")]
        public long Age { get; set; }

        [JsonProperty("updateIntervalSecs")]
        public long UpdateIntervalSecs { get; set; }

        /// <summary>
        /// Each JSON member of measVals becomes a key naming one MeasVal, which pairs a reading
        /// with its own age.
        /// </summary>
        [JsonProperty("measVals")]
        public Dictionary<string, MeasVal> MeasVals { get; set; }
    }

    public class MeasVal
    {
        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("age")]
        public long Age { get; set; }
    } 
}
