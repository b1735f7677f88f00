/*
 * Adds the application layer to dependency injection. It registers AutoMapper profiles and MediatR
 * handlers from this assembly, the transaction behaviour, and the validator and root directory
 * provider as singletons.
 */
using AutoMapper;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using FentaTor.DicomAgent.Application.Common.Behaviors;
using FentaTor.DicomAgent.Application.FileSystem;
using FentaTor.DicomAgent.Application.Scps.CommandHandlers;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace FentaTor.DicomAgent.Application.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddApplication(this IServiceCollection services)
        {
            services.AddAutoMapper(Assembly.GetExecutingAssembly());
            services.AddMediatR(Assembly.GetExecutingAssembly());
            // This open generic registration puts the behaviour in each request pipeline whose
            // response satisfies its constraint, one instance per scope.
            services.AddScoped(typeof(IPipelineBehavior<,>), typeof(TransactionBehaviour<,>));
            services.AddSingleton<IScpCommandValidator, ScpCommandValidator>();
            services.AddSingleton<IRootDirectoriesProvider, RootDirectoriesProvider>();
            return services;
        }
    }
}
