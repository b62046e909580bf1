namespace Nexus.AI.Recommendations.Infrastructure.Models;

/// <summary>
/// A product with the text that describes it; a record, so Distinct and Union compare values.
/// </summary>
public record Product
{
    public decimal Id { get; set; }
    public short PunctLucru { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Recipe { get; set; }
    public short GestPunctLucru { get; set; }
}
