/*
 * Unit-of-work contract offering asynchronous SaveEntitiesAsync; being IDisposable, it can be used
 * in a using block.
 */
using System;
using System.Threading.Tasks;

namespace FentaTor.DicomAgent.Domain.SeedWork
{
    public interface IUnitOfWork : IDisposable
    {
        Task SaveEntitiesAsync();
    }
}
