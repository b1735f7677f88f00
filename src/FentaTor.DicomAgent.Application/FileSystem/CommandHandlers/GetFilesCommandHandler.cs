/*
 * Lists the entries of a directory that must lie inside one of the configured root directories.
 * Handle resolves the request's Type to a root through the provider and either checks the
 * requested path or falls back to the root. It then asks the file system service for the entries
 * and maps each one to a FileSystemInfoDto. Any failure inside the try, including an unknown type
 * or a path outside the root, is returned as a GenericError in the response rather than thrown.
 * Only a null request throws.
 */
using AutoMapper;
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Domain.Exceptions;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Application.FileSystem.CommandHandlers
{
  public class GetFilesCommandHandler : IRequestHandler<Commands.GetFilesCommand, ResponseInfo>
  {
    private readonly IFileSystemService _fileSystemService;
    private readonly IMapper _mapper;
    private readonly IRootDirectoriesProvider _rootDirectoriesProvider;

    public GetFilesCommandHandler(IFileSystemService fileSystemService, IMapper mapper, IRootDirectoriesProvider rootDirectoriesProvider)
    {
      _fileSystemService = fileSystemService ?? throw new ArgumentNullException(nameof(fileSystemService));
      _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
      _rootDirectoriesProvider = rootDirectoriesProvider ?? throw new ArgumentNullException(nameof(rootDirectoriesProvider));
    }

    public async Task<ResponseInfo> Handle(Commands.GetFilesCommand request, CancellationToken cancellationToken)
    {
      if (request == null) throw new ArgumentNullException(nameof(request));
      try
      {
        // Throws ArgumentException for a bad type or path, and the catch below places its message
        // in the response error, e.g. "Error handling get files command: Unknown root directory
        // type "Logs"."
        string validatedPath = ValidatePath(request);
        IEnumerable<Infrastructure.FileSystem.Models.FileSystemInfo> fileSystemInfo = await _fileSystemService.GetFiles(validatedPath);
        return new ResponseInfo() 
        { 
          Dto = fileSystemInfo.Select(x => 
          {
            return _mapper.Map<Dtos.FileSystemInfoDto>(x);
          }), 
          Error = null 
        };
      }
      catch (Exception ex)
      {
        return new ResponseInfo() 
        { 
          Dto = null, 
          Error = new ScpServiceError(
            ScpServiceExceptionCode.GenericError, 
            $"Error handling get files command: {ex.Message}") 
        };
      }
    }

    private string ValidatePath(Commands.GetFilesCommand request)
    {
      // Each branch compares the trimmed type with a provider key, ignoring case, so " watched "
      // selects the Watched root. The final error message still shows the untrimmed value.
      if (string.IsNullOrWhiteSpace(request.Type))
      {
        throw new ArgumentException($"A type must be specified for the root directory path.");
      }
      else if (request.Type.Trim().Equals(RootDirectoriesProvider.CredentialsKey, StringComparison.InvariantCultureIgnoreCase))
      {
        return ValidatePath(request.Path, _rootDirectoriesProvider.Credentials);
      }
      else if (request.Type.Trim().Equals(RootDirectoriesProvider.WatchedKey, StringComparison.InvariantCultureIgnoreCase))
      {
        return ValidatePath(request.Path, _rootDirectoriesProvider.Watched);
      }
      else if (request.Type.Trim().Equals(RootDirectoriesProvider.AnonymizationConfigurationKey, StringComparison.InvariantCultureIgnoreCase))
      {
        return ValidatePath(request.Path, _rootDirectoriesProvider.AnonymizationConfiguration);
      }
      else if (request.Type.Trim().Equals(RootDirectoriesProvider.OriginalDicomLocalStorageKey, StringComparison.InvariantCultureIgnoreCase))
      {
        return ValidatePath(request.Path, _rootDirectoriesProvider.OriginalDicomLocalStorage);
      }
      else if (request.Type.Trim().Equals(RootDirectoriesProvider.AnonymizedDicomLocalStorageKey, StringComparison.InvariantCultureIgnoreCase))
      {
        return ValidatePath(request.Path, _rootDirectoriesProvider.AnonymizedDicomLocalStorage);
      }
      else
      {
        throw new ArgumentException($"Unknown root directory type \"{request.Type}\".");
      }
    }

    private string ValidatePath(string path, string rootDirectory)
    {
      // An empty or null path lists the root itself, e.g. Type "Credentials" with no Path yields
      // the Credentials directory.
      if (string.IsNullOrEmpty(path))
      {
        return rootDirectory;
      }
      else if (!_fileSystemService.IsSubdirectory(path, rootDirectory))
      {
        throw new ArgumentException($"The path must be a subdirectory of \"{rootDirectory}\".");
      }
      else
      {
        return path;
      }
    }
  }
}
