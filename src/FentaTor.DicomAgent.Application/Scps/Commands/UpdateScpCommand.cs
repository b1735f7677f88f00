/*
 * Pairs the Id of the SCP service to change with a DTO that holds its new settings, and yields a
 * ResponseInfo result.
 */
using MediatR;
using FentaTor.DicomAgent.Application.Common;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using System;

namespace FentaTor.DicomAgent.Application.Scps.Commands
{
    /// <summary>
    /// Command for SCP services update.
    /// </summary>
    public class UpdateScpCommand : IRequest<ResponseInfo>
    {
        public Guid Id { get; set; }
        public ScpServiceDto ScpServiceDto { get; set; }
    }
}
