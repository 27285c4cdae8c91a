// Stand-in for the maker's database generator types (the table of contents of a self-extracting database archive), which no registry here serves.
namespace Welvolor.Dalnetix.AdminTool.DatabaseGenerator.Config
{
    public class ArchiveInfo
    {
        public List<Core.SelfExtact.FileInfo> Files { get; set; } = new();
    }
}

namespace Welvolor.Dalnetix.AdminTool.DatabaseGenerator.Core.SelfExtact
{
    /// <summary>
    /// One file stored after the table of contents: its name and byte length, in stored order.
    /// </summary>
    public class FileInfo
    {
        public string Path { get; set; }
        public long Size { get; set; }
    }
}
