/*
 * Mapped output for one file system entry, with IsDir nullable so it can be left unset.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Application.FileSystem.Dtos
{
  [ExcludeFromCodeCoverage]
  public class FileSystemInfoDto
  {
    public string Path { get; set; }
    public bool? IsDir { get; set; }
    public string Name { get; set; }
  }
}
