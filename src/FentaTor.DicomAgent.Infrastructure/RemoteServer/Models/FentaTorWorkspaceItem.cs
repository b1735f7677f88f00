/*
 * One entry of the workspace list, which lookups match by Id.
 */
namespace FentaTor.DicomAgent.Infrastructure.RemoteServer.Models
{
    public class FentaTorWorkspaceItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
