using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Infrastructure.Data;

namespace CalroDor.Services.Infrastructure.Repositories;

public class ServiceRepository : IServiceRepository
{
    private readonly ServicesDbContext _context;

    public ServiceRepository(ServicesDbContext context)
    {
        _context = context;
    }

    public async Task<Service?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.Services.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
    }
}
