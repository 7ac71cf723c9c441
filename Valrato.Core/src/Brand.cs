/*
 * Holds the product's name, tagline, site and contact values as constants; FullTitle is joined at
 * compile time from Name and Tagline.
 */
namespace Valrato.Core;

/// <summary>The product's name, maker and contacts.</summary>
public static class Brand
{
    public const string Name = "Valrato";
    public const string Tagline = "Your AI CallMate";
    public const string Website = "callmate.example";
    public const string FullTitle = Name + " - " + Tagline;
    public const string Company = "Obnevan Consultancy Pvt Ltd";
    public const string SupportEmail = "support@obnevan.example";
    public const string WhatsApp = "910000000000";
}
