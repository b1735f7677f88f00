/*
 * Repository of ScpService aggregates; it adds nothing to the generic Repository over
 * ScpServiceContext.
 */
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;

namespace FentaTor.DicomAgent.Infrastructure.Repositories
{
    public class ScpServiceRepository : Repository<ScpService>, IScpServiceRepository
    {
        public ScpServiceRepository(ScpServiceContext context) : base(context)
        {
        }
    }
}
