namespace CalroDor.Services.Core.Enums;

/// <summary>
/// Cryptocurrencies held in user wallets
/// </summary>
public enum Cryptocurrency
{
    Bitcoin,
    Ethereum,
    Litecoin,
    BitcoinCash
}
