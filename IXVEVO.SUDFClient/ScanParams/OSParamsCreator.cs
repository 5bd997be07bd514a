/*
 * Produces OS identifier strings from a parameter table in an embedded resource and facts about
 * the local OS. Create decodes the resource as UTF-8, strips CRLF pairs and deserializes the text
 * from the first '{'. It then picks a prefix by exact match and an OS type by best word overlap
 * against the local product and version names. Each rule named after that prefix turns its Mapping
 * tokens into one string, with architecture and release ID filled in directly. The download task
 * uses the first string when no OS is given.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Security.Policy;
using System.Collections.Generic;
using IXVEVO.SUDFClient.Common;

namespace IXVEVO.SUDFClient.ScanParams
{
    /// <summary>
    /// Prefix table entry: Value is compared whole, ignoring case, with each local input string,
    /// and Name becomes the chosen prefix.
    /// </summary>
    public class OSProfix
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Product table entry: Value is scored by shared words, and the best scorer's Name becomes the
    /// OS type.
    /// </summary>
    public class OSProductName
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Chosen when Name equals the prefix; Mapping lists tokens in output order, where the four
    /// placeholder names are matched case-sensitively and substituted and any other text is kept
    /// literally.
    /// </summary>
    public class OSRule
    {
        public string Name { get; set; }
        public List<string> Mapping { get; set; }
    }

    public class OSParams
    {
        public List<OSProfix> OSProfixs { get; set; }
        public List<OSProductName> OSProductNames { get; set; }
        public List<OSRule> OSRules { get; set; }
    }

    internal class OSParamsCreator
    {
        internal List<string> Create()
        {
            List<string> result = new List<string>();

            // Substring(IndexOf) skips any text before the first '{'; with no brace IndexOf gives
            // -1 and Substring throws ArgumentOutOfRangeException.
            var data = Encoding.UTF8.GetString(Resource.OSParams).Replace("\r\n", string.Empty);
            var osParams = SerializeUtil.Deserialize<OSParams>(data.Substring(data.IndexOf("{")));

            //1.Set input
            List<string> scanInput = SetInput();

            //2.Init necessary variables
            string osPrefix = string.Empty;
            string osArchitecture = string.Empty;
            string osType = string.Empty;
            string osVersion = string.Empty;
            osArchitecture = GetLocalArchitecture();
            osVersion = GetLocalReleaseID();

            //3.Set OSProfix 
            foreach (var prefix in osParams.OSProfixs)
            {
                // The first table entry in order that matches either input wins; with no match
                // osPrefix stays empty, so only rules with an empty Name are selected below.
                if (scanInput.Find(o => o.Equals(prefix.Value, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    osPrefix = prefix.Name;
                    break;
                }
            }

            //4.Set OSType
            int maxWordCount = 0;
            foreach (OSProductName productName in osParams.OSProductNames)
            {
                foreach (string input in scanInput)
                {
                    int wordCount = GetTheSameWordCount(input, productName.Value);
                    if (wordCount > 0 && string.IsNullOrEmpty(osType))
                    {
                        osType = productName.Name;
                    }
                    // Ties keep the earlier product because a strictly larger count is needed;
                    // e.g. input 'Windows 11 Pro' scores 1 against 'Windows 10' and 2 against
                    // 'Windows 11', so the second wins.
                    if (wordCount > maxWordCount)
                    {
                        osType = productName.Name;
                        maxWordCount = wordCount;
                    }
                }
            }

            //5.Search OSRule by OSProfix
            var osRules = osParams.OSRules.FindAll(o => o.Name.Equals(osPrefix, StringComparison.InvariantCultureIgnoreCase));
            if (osRules != null && osRules.Count > 0)
            {
                foreach (var rule in osRules)
                {
                    string osParam = string.Empty;
                    foreach (string map in rule.Mapping)
                    {
                        string key = string.Empty;
                        switch (map)
                        {
                            case "OSProfix":
                                key = osPrefix;
                                break;
                            case "OSType":
                                key = osType;
                                break;
                            case "OSArchitecture":
                                key = osArchitecture;
                                break;
                            case "OSVersion":
                                key = osVersion;
                                break;
                            default:
                                key = map;
                                break;
                        }
                        // One empty value discards the whole rule rather than producing a partial
                        // string; e.g. tokens OSArchitecture, '-', OSVersion with an empty release
                        // ID yield nothing.
                        if (string.IsNullOrEmpty(key))
                        {
                            osParam = string.Empty;
                            break;
                        }
                        else
                        {
                            osParam += key;
                        }
                    }
                    if (!string.IsNullOrEmpty(osParam))
                    {
                        result.Add(osParam);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Counts every equal pair of space-separated words, ignoring case, so duplicates count
        /// repeatedly ('a a' against 'a' gives 2); an empty pattern gives 0, and double spaces
        /// create empty words that match each other.
        /// </summary>
        private int GetTheSameWordCount(string pattern, string content)
        {
            int count = 0;
            if (!string.IsNullOrEmpty(pattern))
            {
                string[] patterns = pattern.Split(' ');
                string[] contents = content.Split(' ');
                foreach (string p in patterns)
                {
                    foreach (string c in contents)
                    {
                        if (p.Equals(c, StringComparison.InvariantCultureIgnoreCase))
                        {
                            count++;
                        }
                    }
                }
            }
            return count;
        }

        private List<string> SetInput()
        {
            return new List<string>() { GetLocalOSProductName(), GetLocalOSVersion() };
        }

        private string GetLocalOSVersion()
        {
            return OSInformation.OSVersionName;
        }

        private string GetLocalReleaseID()
        {
            return OSInformation.ReleaseID;
        }

        private string GetLocalArchitecture()
        {
            return OSInformation.Architecture;
        }

        private string GetLocalOSProductName()
        {
            return OSInformation.OSProductName;
        }
    }
}
