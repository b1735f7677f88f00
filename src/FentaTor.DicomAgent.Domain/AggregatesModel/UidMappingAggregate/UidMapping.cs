using FentaTor.DicomAgent.Domain.SeedWork;

namespace FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate
{
    /// <summary>
    /// An original UID and the UID that replaces it in anonymized datasets.
    /// </summary>
    public class UidMapping : Entity, IAggregateRoot
    {
        public string OriginalUid { get; private set; }
        public string AnonymizedUid { get; private set; }

        public UidMapping(string originalUid, string anonymizedUid)
        {
            OriginalUid = originalUid;
            AnonymizedUid = anonymizedUid;
        }
    }
}
