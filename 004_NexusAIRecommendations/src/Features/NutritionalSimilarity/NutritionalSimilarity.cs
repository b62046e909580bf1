/*
 * Holds one similarity record: three key pairs of a short and a decimal, labelled Gest, Main and
 * Similar, plus a double Score.
 */
namespace Nexus.AI.Recommendations.Features.NutritionalSimilarity
{
    public class NutritionalSimilarity
    {
        public short GestPunctLucru { get; set; }
        public decimal GestId { get; set; }
        public short MainPunctLucru { get; set; }
        public decimal MainId { get; set; }
        public short SimilarPunctLucru { get; set; }
        public decimal SimilarId { get; set; }
        public double Score { get; set; }
    }
}
