/*
 * Settings pair holding a retry count and a delay in milliseconds, each with a public setter.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Infrastructure.Common.Models
{
    [ExcludeFromCodeCoverage]
    public class RetryDelaysSettings
    {
        public int Count { get; set; }

        public int Milliseconds { get; set; }
    }
}
