namespace Valrato.Core;

/// <summary>
/// FullTitle repeats Name and Tagline by hand, so changing either one means updating it too.
/// </summary>
public static class Brand
{
    public const string Name = "Valrato";
    public const string Tagline = "Your AI CallMate";
    public const string Website = "callmate.example";
    public const string FullTitle = "Valrato - Your AI CallMate";
    public const string Company = "Obnevan Consultancy Pvt Ltd";
    public const string SupportEmail = "support@obnevan.example";
    public const string WhatsApp = "910000000000";
}
