/*
 * Carries an SCP service's settings as plain settable properties, with Id and Status kept as
 * strings.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Application.Scps.Dtos
{
    [ExcludeFromCodeCoverage]
    public class ScpServiceDto
    {
        /// <summary>
        /// Backs AeTitle, which is never null: assigning null stores an empty string, so code that
        /// reads it can call string members without checking for null first.
        /// </summary>
        private string _aeTitle = string.Empty;

        public string Id { get; set; }
        public string Name { get; set; }
        public bool EnableTcpIp { get; set; }
        public string AeTitle 
        { 
            get { return _aeTitle; }
            set { _aeTitle = value ?? string.Empty; }
        }
        public int Port { get; set; }
        public bool EnableFolderWatching { get; set; }
        public string WatchedFolderPath { get; set; }
        public string BaseUrl { get; set; }
        public string CredentialsFilePath { get; set; }
        public bool EnableAnonymization { get; set; }
        public string AnonymizationConfigurationPath { get; set; }
        public bool EnableCloudStorage { get; set; }
        public string WorkspaceId { get; set; }
        public bool EnableLocalStorageOriginal { get; set; }
        public string LocalStoragePathOriginal { get; set; }
        public bool EnableLocalStorageAnonymized { get; set; }
        public string LocalStoragePathAnonymized { get; set; }
        public string Status { get; set; }
    }
}
