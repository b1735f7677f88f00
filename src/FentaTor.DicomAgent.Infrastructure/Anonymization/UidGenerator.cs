using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using System;
using System.Numerics;

namespace FentaTor.DicomAgent.Infrastructure.Anonymization
{
    /// <summary>
    /// Makes UIDs under the root 2.25 from a new random UUID (PS3.5 B.2), so each call gives a new
    /// UID of at most 44 characters.
    /// </summary>
    public class UidGenerator : IUidGenerator
    {
        public string GenerateUid()
        {
            var bytes = Guid.NewGuid().ToByteArray(bigEndian: true);
            return "2.25." + new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        }
    }
}
