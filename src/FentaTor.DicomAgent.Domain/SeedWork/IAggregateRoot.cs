namespace FentaTor.DicomAgent.Domain.SeedWork
{
    /// <summary>
    /// Marks the entities that repositories may serve.
    /// </summary>
    public interface IAggregateRoot
    {
    }
}
