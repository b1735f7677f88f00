/*
 * Gives PatientNameMapping aggregates the generic Repository's staged changes and lookups over
 * ScpServiceContext, adding nothing of its own.
 */
using FentaTor.DicomAgent.Domain.AggregatesModel.PatientNameMappingAggregate;

namespace FentaTor.DicomAgent.Infrastructure.Repositories
{
    public class PatientNameMappingRepository : Repository<PatientNameMapping>, IPatientNameMappingRepository
    {
        public PatientNameMappingRepository(ScpServiceContext context) : base(context)
        {
        }
    }
}
