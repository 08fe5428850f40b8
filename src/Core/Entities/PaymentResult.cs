namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Outcome of starting an invoice payment
/// </summary>
public class PaymentResult
{
    public bool IsSuccess { get; private init; }
    public string? PaymentAddress { get; private init; }
    public Guid? OrderId { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static PaymentResult Success(string paymentAddress, Guid orderId) =>
        new() { IsSuccess = true, PaymentAddress = paymentAddress, OrderId = orderId };

    public static PaymentResult Failure(string error) => new() { ErrorMessage = error };
}
