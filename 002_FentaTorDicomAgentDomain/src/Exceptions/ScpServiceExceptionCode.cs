namespace FentaTor.DicomAgent.Domain.Exceptions
{
    /// <summary>
    /// Unknown is value 0 and NoError is 2, so a default or unset code is Unknown, not NoError.
    /// Members are numbered by position, so new codes belong at the end to keep existing values.
    /// </summary>
    public enum ScpServiceExceptionCode
    {
        Unknown,
        SystemException,
        NoError,
        NoRootDirectoryDefined,
        RootDirectoryDoesNotExist,
        NameError,
        NameDuplicated,
        NoDicomSource,
        AeTitleError,
        AeTitleDuplicated,
        PortError,
        PortDuplicated,
        WatchedFolderPathDuplicated,
        NoService,
        ServiceRunning,
        ServiceStopped,
        AnonymizationConfigurationError,
        LocalPathOriginalError,
        LocalPathAnonymizedError,
        InvalidStudyInstanceUid,
        InvalidSopInstanceUid,
        PortOccupied,
        CredentialsError,
        BaseUrlError,
        AnonymizationError,
        WatcherInitializationError,
        WatchedFolderPathError,
        WatcherDispatchError,
        FentaTorException,
        FentaTorConnectionException,
        FentaTorAuthenticationException,
        WatchedFolderIsLocalStoragePath,
        LocalStoragePathIsWatchedFolder
    }
}
