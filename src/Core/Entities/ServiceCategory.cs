namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Group of catalogue services
/// </summary>
public class ServiceCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
