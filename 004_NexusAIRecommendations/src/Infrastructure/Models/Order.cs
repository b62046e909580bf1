namespace Nexus.AI.Recommendations.Infrastructure.Models;

/// <summary>
/// One sales receipt with the products on its lines.
/// </summary>
public class Order
{
    public decimal IdBon { get; set; }
    public decimal IdGest { get; set; }
    public short GestPunctLucru { get; set; }
    public DateTime OrderTime { get; set; }
    public List<Product> Products { get; set; } = new();
}
