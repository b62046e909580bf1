namespace Nexus.AI.Recommendations.Features.SemanticSimilarity;

/// <summary>
/// Score for a product whose text is similar to a main product's at one gest, each product keyed
/// by selling point and id.
/// </summary>
public class SemanticSimilarity
{
    public short GestPunctLucru { get; set; }
    public decimal GestId { get; set; }
    public short MainPunctLucru { get; set; }
    public decimal MainId { get; set; }
    public short SimilarPunctLucru { get; set; }
    public decimal SimilarId { get; set; }
    public double Score { get; set; }
}
