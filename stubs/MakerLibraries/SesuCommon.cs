// Stand-in for the maker's SESU common library (SE.DAD.SESU.Common): the update package data that
// a SESU node holds, its product filter, and the check of its client conditions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using SE.DAD.Core.Client;
using SE.DAD.Core.Common.Models.SearchFilters;
using SE.DAD.SESU.Common.Models;

namespace SE.DAD.SESU.Common
{
    /// <summary>
    /// Model plugin that reads node data as PackageData.
    /// </summary>
    public class SESUModelPlugin : IModelPlugin
    {
        public Type DataType
        {
            get { return typeof(PackageData); }
        }
    }
}

namespace SE.DAD.SESU.Common.Models
{
    /// <summary>
    /// Severity of an update package.
    /// </summary>
    public enum PackageSeverity
    {
        Normal,
        Critical
    }

    /// <summary>
    /// Data of an update package; texts are given by two-letter language.
    /// </summary>
    public class PackageData
    {
        public Dictionary<string, string> DisplayName { get; set; }

        public Dictionary<string, string> Description { get; set; }

        public Dictionary<string, string> AdditionalInfoUrl { get; set; }

        public Dictionary<string, string> InstallationInstruction { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime ExpireDate { get; set; }

        public PackageSeverity Severity { get; set; }

        public bool AutomaticUpdate { get; set; }

        public bool ForcedUpdate { get; set; }

        public ClientConditionData ClientConditionData { get; set; }

        public int VisibilityInPercent { get; set; }
    }

    /// <summary>
    /// Named conditions on the client machine, and the expression ("a and not b or c") that combines them.
    /// </summary>
    public class ClientConditionData
    {
        public Dictionary<string, ClientCondition> Conditions { get; set; }

        public string Expression { get; set; }
    }

    /// <summary>
    /// A condition on the client machine: Kind FileExists holds when the file at Path exists.
    /// </summary>
    public class ClientCondition
    {
        public string Kind { get; set; }

        public string Path { get; set; }
    }
}

namespace SE.DAD.SESU.Common.Models.SearchFilters
{
    /// <summary>
    /// Keeps the nodes assigned to a product code and version (any version when matchAnyVersion is set).
    /// </summary>
    public class ProductAssignmentFilter : SearchFilter
    {
        public ProductAssignmentFilter(string productCode, string version, bool matchAnyVersion)
        {
            ProductCode = productCode;
            Version = version;
            MatchAnyVersion = matchAnyVersion;
        }

        public string ProductCode { get; }

        public string Version { get; }

        public bool MatchAnyVersion { get; }
    }
}

namespace SE.DAD.SESU.Common.Validation
{
    /// <summary>
    /// Evaluates the client conditions of a package on this machine.
    /// </summary>
    public class ClientConditionChecker
    {
        /// <summary>
        /// Evaluates the expression: "or" of "and" of condition names, each optionally preceded by "not".
        /// Returns null, with the reason, when the expression names an unknown condition or kind.
        /// </summary>
        public bool? Evaluate(ClientConditionData data, out string reason)
        {
            reason = null;
            var result = false;
            foreach (var alternative in Regex.Split((data.Expression ?? string.Empty).Trim(), @"\s+or\s+", RegexOptions.IgnoreCase))
            {
                var allHold = true;
                foreach (var term in Regex.Split(alternative, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    var negated = term.StartsWith("not ", StringComparison.OrdinalIgnoreCase);
                    var name = negated ? term.Substring(4).Trim() : term.Trim();
                    if (data.Conditions == null || !data.Conditions.TryGetValue(name, out var condition))
                    {
                        reason = "Unknown condition '" + name + "'.";
                        return null;
                    }
                    if (!string.Equals(condition.Kind, "FileExists", StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "Unknown kind '" + condition.Kind + "' of condition '" + name + "'.";
                        return null;
                    }
                    allHold &= File.Exists(Environment.ExpandEnvironmentVariables(condition.Path ?? string.Empty)) != negated;
                }
                result |= allHold;
            }
            return result;
        }
    }
}
