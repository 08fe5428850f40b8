using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Catalogue service that users can subscribe to
/// </summary>
public class Service
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsFree { get; set; }
    public decimal? MonthlyPriceGBP { get; set; }
    public decimal? AnnualPriceGBP { get; set; }
    public string? ProvisioningProviderType { get; set; }
    public ServiceType ServiceType { get; set; }
    public Guid? CategoryId { get; set; }
    public ServiceCategory? Category { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
