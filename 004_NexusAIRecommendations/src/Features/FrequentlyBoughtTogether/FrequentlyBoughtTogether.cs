namespace Nexus.AI.Recommendations.Features.FrequentlyBoughtTogether;

/// <summary>
/// One pairing of a main product with a related product, scored by how often they are bought
/// together within a gest.
/// </summary>
public class FrequentlyBoughtTogether
{
    /// <summary>
    /// Punctul de lucru al bonului asociat grupului de produse
    /// </summary>
    public short GestPunctLucru { get; set; }

    /// <summary>
    /// Identificatorul bonului (gest) asociat grupului de produse
    /// </summary>
    public decimal GestId { get; set; }

    /// <summary>
    /// Identificatorul principal (sau produsul anchor) pentru care căutăm produse cumpărate frecvent împreună
    /// </summary>
    public decimal MainProductId { get; set; }

    /// <summary>
    /// Punctul de lucru al produsului principal (MainProductId)
    /// </summary>
    public short MainPunctLucru { get; set; }

    /// <summary>
    /// Identificator produs legat (cross-product) de MainProductId, des cumpărat împreună
    /// </summary>
    public decimal RelatedProductId { get; set; }

    /// <summary>
    /// Punctul de lucru al produsului legat
    /// </summary>
    public short RelatedPunctLucru { get; set; }

    /// <summary>
    /// Scorul care indică cât de frecvent se cumpără produsul RelatedProductId împreună cu MainProductId
    /// </summary>
    public double Score { get; set; }
}
