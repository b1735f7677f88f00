/*
 * Repository of UidMapping aggregates; all of its behavior comes from the generic Repository.
 */
using FentaTor.DicomAgent.Domain.AggregatesModel.UidMappingAggregate;

namespace FentaTor.DicomAgent.Infrastructure.Repositories
{
    public class UidMappingRepository : Repository<UidMapping>, IUidMappingRepository
    {
        public UidMappingRepository(ScpServiceContext context) : base(context)
        {
        }
    }
}
