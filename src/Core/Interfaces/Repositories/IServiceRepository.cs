using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Core.Interfaces.Repositories;

/// <summary>
/// Read access to the service catalogue
/// </summary>
public interface IServiceRepository
{
    Task<Service?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
}
