/*
 * Scores how alike in nutrients the products bought on the same receipt (gest) are, keeping the
 * best matches for each product. ComputeTopNutritionalSimilaritiesAsync loads validated product
 * ids, receipt rows, per-product nutrient quantities and the nutrient list from the repository. It
 * then groups rows by receipt and scores every ordered pair of distinct products with
 * CalculateNutritionalSimilarity. The returned dictionary, keyed by GestId, is the shape that
 * SaveNutritionalSimilaritiesAsync accepts. The other public methods pass straight through to the
 * repository.
 */
using Nexus.AI.Recommendations.Infrastructure.Data;

namespace Nexus.AI.Recommendations.Features.NutritionalSimilarity
{
    public class NutritionalSimilarityService
    {
        private readonly NutritionalSimilarityRepository _repository;
        public NutritionalSimilarityService(NutritionalSimilarityRepository repository)
        {
            _repository = repository;
        }
        /// <summary>
        /// topSimilarities caps how many matches are kept per main product within one receipt, not
        /// per receipt or overall.
        /// </summary>
        public async Task<Dictionary<decimal, List<Features.NutritionalSimilarity.NutritionalSimilarity>>>
            ComputeTopNutritionalSimilaritiesAsync(int topSimilarities = 5)
        {
            var result = new Dictionary<decimal, List<Features.NutritionalSimilarity.NutritionalSimilarity>>();

            // (a) Preia tuplele (ProductId, ProductPunctLucru) validate
            var validProductIds = await _repository.GetValidProductIdsAsync();

            // (b) Preia produsele (ProductGest) care au Productid si ProductPunctLucru validate
            var validProductIdsList = validProductIds.Select(x => x.Id).ToList();
            // This count is only logged; it does not affect the result.
            var productGestCount = await _repository.GetProductGestCountAsync();
            Console.WriteLine($"Total number of records in ProductGest table: {productGestCount}");

            var products = await _repository.GetProductsAsync(validProductIdsList);
            Console.WriteLine($"Retrieved {products.Count} products");

            // With no receipt rows, an empty dictionary is returned and none of the nutrient data
            // is loaded.
            if (!products.Any())
            {
                Console.WriteLine("No products found. Please check if the ProductGest table is populated.");
                return new Dictionary<decimal, List<Features.NutritionalSimilarity.NutritionalSimilarity>>();
            }

            // (c) Preia informațiile nutriționale (tabela KioskMetriciNutriInfoProdus) pentru produsele validate
            var nutritionalInfo = await _repository.GetNutritionalInfoAsync(validProductIds);

            // (d) Preia informațiile nutriționale (tabela KioskNutriInfos) => "kioskNutriInfos"
            var nutriInfos = await _repository.GetNutriInfosAsync();

            // (e) Preia numele produselor din C01_Nomen3
            var productNames = await _repository.GetProductNamesAsync(validProductIdsList);
            var productIdsMatch = await _repository.CheckProductIdMatchAsync();

            // Facem grupări, calcule etc.
            foreach (var productGroup in products.GroupBy(p => new { p.GestId, p.GestPunctLucru }))
            {
                var gestId = productGroup.Key.GestId;
                // Materialized once because the group is enumerated again for deduplication.
                var productsInGroup = productGroup.ToList();

                // Produse unice în "gest"
                var uniqueProducts = productsInGroup
                    .GroupBy(p => new { p.ProductId, p.ProductPunctLucru })
                    .Select(g => g.First())
                    .ToList();

                var similarities = new List<Features.NutritionalSimilarity.NutritionalSimilarity>();

                // Every unique product in the receipt is compared with every other one, so a
                // receipt with n distinct products yields n*(n-1) scores before the top-N cut. For
                // example, 4 products give 12 scores.
                foreach (var mainProduct in uniqueProducts)
                {
                    // The full nutrient list is scanned again for each product, so a product with
                    // no nutrient rows gets an empty list, not an error.
                    var mainProductNutritionalInfo = nutritionalInfo
                        .Where(n =>
                            n.Nomen3Id == mainProduct.ProductId
                            && n.Nomen3PunctLucru == mainProduct.ProductPunctLucru)
                        .ToList();

                    var productSimilarities = new List<Features.NutritionalSimilarity.NutritionalSimilarity>();
                    // A pair is skipped only when both the id and the punct lucru match, so the
                    // same id under another punct lucru is still scored.
                    foreach (var similarProduct in uniqueProducts.Where(p => 
                        p.ProductId != mainProduct.ProductId || p.ProductPunctLucru != mainProduct.ProductPunctLucru))
                    {
                        var similarProductNutritionalInfo = nutritionalInfo
                            .Where(n =>
                                n.Nomen3Id == similarProduct.ProductId
                                && n.Nomen3PunctLucru == similarProduct.ProductPunctLucru)
                            .ToList();

                        // Scores run from 0 to 1 for non-negative quantities and are computed
                        // separately for (A, B) and (B, A). The formula is symmetric, so both
                        // directions get the same value.
                        var similarityScore = CalculateNutritionalSimilarity(
                            mainProductNutritionalInfo,
                            similarProductNutritionalInfo,
                            nutriInfos 
                        );

                        // GestPunctLucru is taken from the main product row, which matches the
                        // group key because grouping is by GestPunctLucru.
                        productSimilarities.Add(new Features.NutritionalSimilarity.NutritionalSimilarity
                        {
                            GestId = gestId,
                            GestPunctLucru = mainProduct.GestPunctLucru,
                            MainPunctLucru = mainProduct.ProductPunctLucru,
                            MainId = mainProduct.ProductId,
                            SimilarPunctLucru = similarProduct.ProductPunctLucru,
                            SimilarId = similarProduct.ProductId,
                            Score = similarityScore
                        });
                    }

                    // Sortare descrescătoare după Score, pick Top N
                    similarities.AddRange(
                        productSimilarities
                            .OrderByDescending(s => s.Score)
                            .Take(topSimilarities)
                    );
                }
                // Keyed by GestId only; groups from different GestPunctLucru values with the same
                // GestId share one key and their rows are appended to the same list.
                if (result.TryGetValue(gestId, out var existingSimilarities))
                    existingSimilarities.AddRange(similarities);
                else
                    result[gestId] = similarities;
            }
            // Main products with fewer than topSimilarities partners keep all their pairs, and a
            // single-product receipt maps to an empty list.
            return result;
        }
        private static double CalculateNutritionalSimilarity(
            List<KioskMetriciNutriInfoProdus> main,
            List<KioskMetriciNutriInfoProdus> similar,
            List<KioskNutriInfo> nutriInfos
            )
        {
            // The sum of relative differences over the nutrients where at least one product has a
            // non-zero quantity.
            double totalDifference = 0;
            int validComparisons = 0;

            // We iterate the "kioskNutriInfos" table as the source of truth,
            // matching by N.Id = main.NutriId / similar.NutriId.
            foreach (var nutriInfo in nutriInfos)
            {
                // A nutrient missing for a product counts as quantity 0. If several rows share a
                // NutriId, only the first is used.
                decimal mainQuantity = main.FirstOrDefault(m => m.NutriId == nutriInfo.Id)?.Cantitate ?? 0;
                decimal similarQuantity = similar.FirstOrDefault(s => s.NutriId == nutriInfo.Id)?.Cantitate ?? 0;
                // Nutrients absent or zero in both products are ignored. This keeps the divisor
                // below from being zero for non-negative quantities.
                if (mainQuantity != 0 || similarQuantity != 0)
                {
                    // Relative difference of the two quantities: main 10 and similar 5 give 5 / 10
                    // = 0.5, and 8 vs 0 gives 1.
                    totalDifference += Math.Abs((double)(mainQuantity - similarQuantity) / Math.Max((double)mainQuantity, (double)similarQuantity));
                    validComparisons++;
                }
                
            }
            
            // One minus the mean relative difference. With differences 0.5 and 0 over two
            // nutrients the score is 1 - 0.25 = 0.75. With no comparable nutrients the score is 0,
            // not 1.
            return validComparisons > 0 ? 1 - (totalDifference / validComparisons) : 0;
        }
        /// <summary>
        /// Expects the dictionary produced by ComputeTopNutritionalSimilaritiesAsync.
        /// </summary>
        public async Task SaveNutritionalSimilaritiesAsync(Dictionary<decimal, List<Features.NutritionalSimilarity.NutritionalSimilarity>> nutritionalSimilarities)
        {
            await _repository.SaveNutritionalSimilaritiesAsync(nutritionalSimilarities);
        }
        public async Task<List<Features.NutritionalSimilarity.NutritionalSimilarity>> GetNutritionalSimilaritiesAsync()
        {
            return await _repository.GetNutritionalSimilaritiesAsync();
        }

         /// <summary>
         /// Looks up stored scores for one product within one receipt. topCount limits how many are
         /// returned.
         /// </summary>
         public async Task<List<Features.NutritionalSimilarity.NutritionalSimilarity>> GetTopNutritionalSimilaritiesAsync(
            short productPunctLucru,
            decimal productId,
            short gestPunctLucru,
            decimal gestId,
            int topCount = 5)
        {
            return await _repository.GetTopNutritionalSimilaritiesAsync(
                productPunctLucru, productId, gestPunctLucru, gestId, topCount);
        }
    }
}
