// Stand-in for the FentaTor .NET SDK: a workspace DICOM is uploaded into.
namespace FentaTor
{
    public class WorkspaceItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
