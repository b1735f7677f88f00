/*
 * Sets up AutoMapper mappings to DTOs. The service mapping turns its identifier and status into
 * strings, and the file system model maps by matching member names.
 */
using AutoMapper;
using FentaTor.DicomAgent.Application.FileSystem.Dtos;
using FentaTor.DicomAgent.Application.Scps.Dtos;
using FentaTor.DicomAgent.Domain.AggregatesModel.SCPServiceAggregate;
using FentaTor.DicomAgent.Infrastructure.FileSystem.Models;

namespace FentaTor.DicomAgent.Application.Common
{
    public class AutomapperConfig : Profile
    {
        public AutomapperConfig() 
        {
            // The Id and Status overrides convert to strings with ToString; every other member
            // maps by name.
            CreateMap<ScpService, ScpServiceDto>()
                .ForMember(e => e.Id, v => v.MapFrom(a => a.Id.ToString()))
                .ForMember(e => e.Status, v => v.MapFrom(a => a.Status.ToString()));
            CreateMap<FileSystemInfo, FileSystemInfoDto>();
        }
    }
}
