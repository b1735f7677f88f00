/*
 * Builds a version string once, at construction, from the executing assembly's version and a short
 * commit hash read by reflection from a GitVersionInformation type compiled into that assembly. If
 * that type, its public ShortSha field, or a non-blank value is missing, the constructor throws
 * ApplicationException and no instance is created.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace FentaTor.DicomAgent.Infrastructure.Common
{

    [ExcludeFromCodeCoverage]
    public class VersionProvider : IVersionProvider
    {
        private readonly string _version;
        public string Version => _version;

        public VersionProvider()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var semver = executingAssembly.GetName().Version;
            var gitVersion = executingAssembly.GetType("GitVersionInformation");
            if (gitVersion == null)
            {
                throw new ApplicationException("The executing assembly does not contain the type \"GitVersionInformation\".");
            }
            var sha = gitVersion.GetFields().FirstOrDefault(f => f.Name == "ShortSha");
            if (sha == null)
            {
                throw new ApplicationException("\"GitVersionInformation\" does not contain the public field \"ShortSha\"");
            }
            // Passing null as the target reads ShortSha as a static field.
            var shaValue = sha.GetValue(null);
            if (shaValue == null)
            {
                throw new ApplicationException("The \"GitVersionInformation\" field \"ShortSha\" does not have a value.");
            }
            var shaString = shaValue.ToString();
            if (string.IsNullOrWhiteSpace(shaString))
            {
                throw new ApplicationException("The \"GitVersionInformation\" field \"ShortSha\" does not have a non-whitespace value.");
            }

            _version = $"v{semver?.Major}.{semver?.Minor}.{semver?.Build} {shaString}";
        }
    }
}
