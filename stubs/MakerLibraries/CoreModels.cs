// Stand-in for the maker's DAD core models (SE.DAD.Core.Common.Models, SE.DAD.Core.Public.Models):
// the nodes the DAD server keeps, the files they offer and the search filters of a node list.
using System.Collections.Generic;

namespace SE.DAD.Core.Common.Models
{
    /// <summary>
    /// Publication state of a node.
    /// </summary>
    public enum NodeState
    {
        Released,
        InPreproduction
    }

    /// <summary>
    /// How an offered file is to be used.
    /// </summary>
    public enum MediaType
    {
        Deleted,
        File,
        FileSync,
        UlcWebUpdate
    }

    /// <summary>
    /// Kinds of hash given for a file.
    /// </summary>
    public enum SecurityType
    {
        Sha1,
        Sha256,
        Sha512,
        File
    }

    /// <summary>
    /// Describes a file offered by a node.
    /// </summary>
    public class FileDesc
    {
        public string Id { get; set; }

        public long Size { get; set; }

        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public Dictionary<SecurityType, string> Security { get; set; } = new Dictionary<SecurityType, string>();
    }

    /// <summary>
    /// Metadata keys and values of a file description.
    /// </summary>
    public static class FileDescConstants
    {
        public const string MetaDataKeyArchitecture = "Architecture";
        public const string MetaDataKeyMediaType = "MediaType";
        public const string ArchitectureValueWin32 = "Win32";
        public const string ArchitectureValueWin64 = "Win64";
    }
}

namespace SE.DAD.Core.Common.Models.SearchFilters
{
    /// <summary>
    /// A filter of a node list; Kind tells the server which filter it is.
    /// </summary>
    public abstract class SearchFilter
    {
        public string Kind
        {
            get { return GetType().Name; }
        }
    }

    /// <summary>
    /// Keeps the nodes in one of the given states.
    /// </summary>
    public class NodeStateFilter : SearchFilter
    {
        public NodeStateFilter(List<NodeState> states)
        {
            States = states;
        }

        public List<NodeState> States { get; }
    }
}

namespace SE.DAD.Core.Public.Models
{
    /// <summary>
    /// A node of a DAD collection: its data, the files it offers, their addresses and its signatures.
    /// </summary>
    public class Node
    {
        public string NodeId { get; set; }

        public object Data { get; set; }

        public List<SE.DAD.Core.Common.Models.FileDesc> Files { get; set; } = new List<SE.DAD.Core.Common.Models.FileDesc>();

        public Dictionary<string, NodeUrl> Urls { get; set; } = new Dictionary<string, NodeUrl>();

        public Dictionary<string, string> Signatures { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Address of a file of a node.
    /// </summary>
    public class NodeUrl
    {
        public string Url { get; set; }
    }
}
