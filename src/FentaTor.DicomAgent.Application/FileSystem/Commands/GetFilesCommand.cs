/*
 * MediatR request naming a root directory type and an optional path inside that root.
 */
using MediatR;
using FentaTor.DicomAgent.Application.Common;

namespace FentaTor.DicomAgent.Application.FileSystem.Commands
{
  public class GetFilesCommand : IRequest<ResponseInfo>
  {
    public string Path { get; set; }
    public string Type { get; set; }
  }
}
