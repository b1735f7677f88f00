/*
 * Wraps the static CStoreScpAssociation.CreateAsync behind an injectable factory so callers such
 * as the watched-folder storer can obtain an association; it only awaits and returns the created
 * association.
 */
using FentaTor.DicomAgent.Domain.Anonymization.Tools;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    /// <summary>
    /// Not test covered.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CStoreScpAssociationFactory : ICStoreScpAssociationFactory
    {

        public async Task<ICStoreScpAssociation> CreateAsync(ICStoreScpConfiguration configuration, IDicomLogger logger, string dicomSource)
        {
            return await CStoreScpAssociation.CreateAsync(configuration, logger, dicomSource);
        }
    }
}
