namespace CalroDor.Services.Core.Enums;

/// <summary>
/// Kind of catalogue service
/// </summary>
public enum ServiceType
{
    BasicWebHosting,
    Other
}
