/*
 * Reads a JSON credentials file into a FentaTorCredentials object and wraps each failure in an
 * ScpServiceException with the AuthenticationFailure code, so callers handle one exception type.
 */
using FentaTor.DicomAgent.Domain.Exceptions;
using System;
using System.IO;
using System.Text.Json;

namespace FentaTor.DicomAgent.Infrastructure.Common
{
    public static class CredentialHelpers
    {
        public static FentaTorCredentials Parse(string credentialsFile)
        {
            FentaTorCredentials credentials;
            try
            {
                using StreamReader reader = new StreamReader(credentialsFile);
                string jsonString = reader.ReadToEnd();
                credentials = JsonSerializer.Deserialize<FentaTorCredentials>(jsonString);
            }
            catch (FileNotFoundException fnfEx)
            {
                throw new ScpServiceException(ScpServiceExceptionCode.AuthenticationFailure, $"The credentials file '{credentialsFile}' was not found.", fnfEx);
            }
            catch (Exception ex)
            {
                // Catches everything else, so read errors other than a missing file, such as a
                // denied path, are also reported under the invalid JSON message.
                throw new ScpServiceException(ScpServiceExceptionCode.AuthenticationFailure, $"The credentials file '{credentialsFile}' is not valid JSON.", ex);
            }

            // Only null or empty values are rejected; whitespace-only values pass this check.
            if (string.IsNullOrEmpty(credentials.Id) || string.IsNullOrEmpty(credentials.Secret))
            {
                throw new ScpServiceException(ScpServiceExceptionCode.AuthenticationFailure, $"The 'id' and/or 'secret' in the credentials file '{credentialsFile}' are missing.");
            }

            return credentials;
        }
    }
}
