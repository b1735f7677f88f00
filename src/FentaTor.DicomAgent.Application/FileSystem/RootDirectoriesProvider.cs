/*
 * Reads five directory paths from the RootDirectory configuration section once, in the
 * constructor, and exposes them as properties that cannot change afterwards. The file system
 * service expands and trims each child value, which must then name an existing directory, or
 * construction fails with an ApplicationException. The key constants serve both as the
 * configuration child names and as the Type values that GetFilesCommandHandler matches.
 */
using Microsoft.Extensions.Configuration;
using FentaTor.DicomAgent.Infrastructure.FileSystem;
using System;
using System.IO;
using System.Security;

namespace FentaTor.DicomAgent.Application.FileSystem
{
  public class RootDirectoriesProvider : IRootDirectoriesProvider
  {

    /// <summary>
    /// Each key is both the child name under RootDirectory and an accepted request Type, so
    /// renaming one changes the configuration file and the request contract together.
    /// </summary>
    public const string CredentialsKey = "Credentials";
    public const string WatchedKey = "Watched";
    public const string AnonymizationConfigurationKey = "AnonymizationConfiguration";
    public const string OriginalDicomLocalStorageKey = "OriginalDicomLocalStorage";
    public const string AnonymizedDicomLocalStorageKey = "AnonymizedDicomLocalStorage";

    public string Credentials { get; private set; }
    public string Watched { get; private set; }
    public string AnonymizationConfiguration { get; private set; }
    public string OriginalDicomLocalStorage { get; private set; }
    public string AnonymizedDicomLocalStorage { get; private set; }

    private readonly IConfiguration _configuration;
    private readonly IConfigurationSection _rootDirectory;
    private readonly IFileSystemService _fileSystemService;

    private string GetValidatedPathForSectionName(string sectionName)
    {
      IConfigurationSection childSection = _rootDirectory.GetSection(sectionName);
      if (childSection == null)
      {
        throw new System.ApplicationException($"\"RootDirectory.{sectionName}\" is not specified in the \"appsettings.json\" file.");
      }
      // The existence check runs on the expanded, trimmed path, so the error message shows that
      // form rather than the raw configured value.
      string path = _fileSystemService.GetExpandedAndTrimmedDirectoryPath(childSection.Value);
      if (!Directory.Exists(path))
      {
        throw new System.ApplicationException($"The \"RootDirectory.{sectionName}\" directory \"{path}\" specified in the \"appsettings.json\" file must exist.");
      }
      return path;
    }

    public RootDirectoriesProvider (IConfiguration configuration, IFileSystemService fileSystemService)
    {
      _configuration = configuration ?? throw new System.ArgumentNullException(nameof(configuration));
      _fileSystemService = fileSystemService ?? throw new ArgumentNullException(nameof(fileSystemService));
      // The file system service and this section must be assigned before the calls below, because
      // the helper reads both of them. The five paths are then resolved in order, and the first
      // failure stops construction.
      _rootDirectory = _configuration.GetSection("RootDirectory");
      if (_rootDirectory == null)
      {
        throw new System.ApplicationException("A \"RootDirectory\" section must be specified in the \"appsettings.json\" file.");
      }
      Credentials = GetValidatedPathForSectionName(CredentialsKey);
      Watched = GetValidatedPathForSectionName(WatchedKey);
      AnonymizationConfiguration = GetValidatedPathForSectionName(AnonymizationConfigurationKey);
      OriginalDicomLocalStorage = GetValidatedPathForSectionName(OriginalDicomLocalStorageKey);
      AnonymizedDicomLocalStorage = GetValidatedPathForSectionName(AnonymizedDicomLocalStorageKey);
    }
  }
}
