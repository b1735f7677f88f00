/*
 * Creates AgentFileSystemWatcher instances for a target directory, passing configuration and
 * logger factory straight through, so callers can depend on the factory interface instead.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FentaTor.DicomAgent.Infrastructure.FileSystem
{
    [ExcludeFromCodeCoverage]
    public class AgentFileSystemWatcherFactory : IAgentFileSystemWatcherFactory
    {
        public IAgentFileSystemWatcher Create(string targetDirectory, IConfiguration config, ILoggerFactory loggerFactory)
        {
            return new AgentFileSystemWatcher(targetDirectory, config, loggerFactory);
        }
    }
}
