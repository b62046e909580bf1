/*
 * Scores how alike products are from locally computed embeddings of each product's name,
 * description and recipe, comparing products only within the same gest.
 * ComputeTopSemanticSimilaritiesAsync does this for every gest and keeps each product's best
 * matches. ComputeAndSaveSemanticSimilaritiesAsync then writes those matches through the
 * repository. ComputeSemanticSimilaritiesForSingleProductAsync scores one product without saving
 * anything. GetTopSimilarProductIdsAsync reads back what was stored.
 */
using Nexus.AI.Recommendations.Infrastructure.Models;
using SmartComponents.LocalEmbeddings;

namespace Nexus.AI.Recommendations.Features.SemanticSimilarity;

public class SemanticSimilarityService
{
    private readonly LocalEmbedder _embedder;
    private readonly SemanticSimilarityRepository _repository;
    private readonly Random _random;

    public SemanticSimilarityService(SemanticSimilarityRepository repository)
    {
        _embedder = new LocalEmbedder();
        _repository = repository;
        _random = new Random();
    }

    public async Task<Dictionary<(short PunctLucru, decimal GestId), List<SemanticSimilarity>>> ComputeTopSemanticSimilaritiesAsync(
        int topSimilarities = 5,
        IProgress<(int Processed, int Total)>? progress = null)
    {
        var gestGroups = await _repository.GetProductsGroupedByGestAsync();
        var resultMap = new Dictionary<(short PunctLucru, decimal GestId), List<SemanticSimilarity>>();

        // This total is the denominator for progress reports, and progress advances once per main
        // product, not once per pair.
        var totalProducts = gestGroups.Values.Sum(list => list.Count);
        var processedCount = 0;

        foreach (var gestGroup in gestGroups)
        {
            var (punctLucru, gestId) = gestGroup.Key;
            var productsInGest = gestGroup.Value;
            var productSimilarityList = new List<SemanticSimilarity>();

            foreach (var mainProduct in productsInGest)
            {
                // Each partner is embedded again inside the inner loop for every main product. A
                // gest of n products therefore costs n + n(n-1) embeddings, which is 16 for n = 4.
                var mainEmbedding = _embedder.Embed(GetProductText(mainProduct));
                var similarityList = new List<SemanticSimilarity>();

                // The product itself is skipped by Id alone, so a product with the same Id but a
                // different PunctLucru is skipped as well.
                foreach (var similarProduct in productsInGest.Where(p => p.Id != mainProduct.Id))
                {
                    var similarEmbedding = _embedder.Embed(GetProductText(similarProduct));
                    float similarity = mainEmbedding.Similarity(similarEmbedding);

                    similarityList.Add(new SemanticSimilarity
                    {
                        GestPunctLucru = punctLucru,
                        GestId = gestId,
                        MainPunctLucru = mainProduct.PunctLucru,
                        MainId = mainProduct.Id,
                        SimilarPunctLucru = similarProduct.PunctLucru,
                        SimilarId = similarProduct.Id,
                        Score = similarity
                    });
                }

                // At most topSimilarities matches are kept per main product. A gest with 3
                // products gives each product only 2 candidates, so it yields fewer rows than
                // requested.
                productSimilarityList.AddRange(similarityList
                    .OrderByDescending(s => s.Score)
                    .Take(topSimilarities));

                processedCount++;
                progress?.Report((processedCount, totalProducts));
            }


            // A gest's results are stored only after all its products are processed. A gest with
            // no products still gets an entry with an empty list.
            resultMap[(punctLucru, gestId)] = productSimilarityList
                .Distinct()
                .ToList();
        }

        return resultMap;
    }

    public async Task<List<SemanticSimilarity>> ComputeSemanticSimilaritiesForSingleProductAsync(
       decimal mainProductId,
       short mainProductPunctLucru,
       decimal mainProductGestId,
       int topSimilarities = 5)
    {
        var mainProduct = await _repository.GetProductAsync(
                                mainProductId, mainProductPunctLucru,
                                mainProductGestId);
        if (mainProduct == null)
            return new List<SemanticSimilarity>();

        // The gest is found from PunctLucru and product Id, so mainProductGestId only affects the
        // GetProductAsync lookup. If either lookup fails, the method returns an empty list instead
        // of throwing.
        var gestInfo = await _repository.GetGestForProductAsync(mainProductPunctLucru, mainProductId);
        if (gestInfo == null)
            return new List<SemanticSimilarity>();

        var productsInGest = await _repository.GetProductsByGestAsync(
                                gestInfo.Value.PunctLucru,
                                gestInfo.Value.GestId);

        var similarityList = new List<SemanticSimilarity>();
        var mainEmbedding = _embedder.Embed(GetProductText(mainProduct));

        foreach (var similarProduct in productsInGest.Where(p => p.Id != mainProduct.Id))
        {
            var similarEmbedding = _embedder.Embed(GetProductText(similarProduct));
            var similarity = mainEmbedding.Similarity(similarEmbedding);

            similarityList.Add(new SemanticSimilarity
            {
                GestPunctLucru = gestInfo.Value.PunctLucru,
                GestId = gestInfo.Value.GestId,
                MainPunctLucru = mainProduct.PunctLucru,
                MainId = mainProduct.Id,
                SimilarPunctLucru = similarProduct.PunctLucru,
                SimilarId = similarProduct.Id,
                Score = similarity
            });
        }

        // Unlike the batch method, the scores are returned to the caller and never saved.
        return similarityList
                .OrderByDescending(s => s.Score)
                .Take(topSimilarities)
                .ToList();
    }

    public async Task SaveTopSimilaritiesAsync(
        Dictionary<(short PunctLucru, decimal GestId), List<SemanticSimilarity>> topSimilarities)
    {
        await _repository.SaveTopSimilaritiesAsync(topSimilarities);
    }

    /// <summary>
    /// Missing parts become empty strings, and only the outer spaces are trimmed. For example, Name
    /// "Tea" with no description or recipe gives "Tea". An empty description between a name and a
    /// recipe leaves a double space.
    /// </summary>
    private static string GetProductText(Product product) =>
        $"{product.Name} {product.Description} {product.Recipe}".Trim();


    public async Task<List<decimal>> GetTopSimilarProductIdsAsync(short punctLucru, decimal productId, int topCount = 5)
    {
        return await _repository.GetTopSimilarProductIdsAsync(punctLucru, productId, topCount);
    }

    public async Task ComputeAndSaveSemanticSimilaritiesAsync()
    {
        // This fixes the match count at 5 per product and reports no progress.
        var topSimilarities = await ComputeTopSemanticSimilaritiesAsync(5);
        await SaveTopSimilaritiesAsync(topSimilarities);
    }
}
