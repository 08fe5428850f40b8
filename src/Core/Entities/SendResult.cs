namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Outcome of a wallet send
/// </summary>
public class SendResult
{
    public bool IsSuccess { get; set; }
    public string? TransactionHash { get; set; }
    public Guid? TransactionId { get; set; }
    public decimal? FeePaid { get; set; }
    public string? ErrorMessage { get; set; }
}
