using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Infrastructure.Data;

/// <summary>
/// EF Core context of the services database. The schema is this model, created with
/// Database.EnsureCreated().
/// </summary>
public class ServicesDbContext : DbContext
{
    public ServicesDbContext(DbContextOptions<ServicesDbContext> options)
        : base(options)
    {
    }

    public DbSet<ServiceCategory> ServiceCategories => Set<ServiceCategory>();
    public DbSet<Service> Services => Set<Service>();
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<ProvisioningTask> ProvisioningTasks => Set<ProvisioningTask>();
    public DbSet<WalletBalance> WalletBalances => Set<WalletBalance>();
    public DbSet<WalletTransaction> WalletTransactions => Set<WalletTransaction>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Service>()
            .HasOne(s => s.Category)
            .WithMany()
            .HasForeignKey(s => s.CategoryId);

        modelBuilder.Entity<Subscription>()
            .HasOne(s => s.Service)
            .WithMany()
            .HasForeignKey(s => s.ServiceId);

        modelBuilder.Entity<Subscription>()
            .HasMany(s => s.Invoices)
            .WithOne()
            .HasForeignKey(i => i.SubscriptionId);
    }
}
