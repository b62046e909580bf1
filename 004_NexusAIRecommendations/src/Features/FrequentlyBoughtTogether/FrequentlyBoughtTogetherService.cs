/*
 * Builds "frequently bought together" pairs from order history, separately for each location key
 * made of the order's IdGest and GestPunctLucru, and stores and reads them through the repository.
 * The compute method loads all orders and counts how often each product appears in the same order
 * as each other product within a location. It turns those counts into scores, each a share of the
 * main product's co-occurrences, and keeps the top entries per main product. Saving caps results
 * at five per location and main product before the repository write, and the compute-and-save
 * method runs the two in that order.
 */
using Nexus.AI.Recommendations.Infrastructure.Models;

namespace Nexus.AI.Recommendations.Features.FrequentlyBoughtTogether
{
    public class FrequentlyBoughtTogetherService
    {
        /// <summary>
        /// The only state the service holds; it is used for loading orders, writing results and
        /// reading stored results.
        /// </summary>
        private readonly FrequentlyBoughtTogetherRepository _repository;

        public FrequentlyBoughtTogetherService(FrequentlyBoughtTogetherRepository repository)
        {
            _repository = repository;
        }

        public async Task<List<FrequentlyBoughtTogether>> ComputeTopFrequentlyBoughtTogetherAsync(int topCount = 5)
        {
            var orders = await _repository.GetOrdersWithProductsAsync();

            Console.WriteLine($"Retrieved {orders.Count} orders.");

            // Per location, maps main product id to related product id to the number of orders in
            // which the two appeared together.
            var gestoareCounts = new Dictionary<(decimal GestId, short GestPunctLucru), Dictionary<decimal, Dictionary<decimal, int>>>();
            var gestoareMainCounts = new Dictionary<(decimal GestId, short GestPunctLucru), Dictionary<decimal, int>>();
            // Holds one entry per product id across all locations, so a product seen in several
            // locations keeps only the data from the first order that contained it.
            var productDetails = new Dictionary<decimal, (string ProductName, short ProductPunctLucru, decimal GestId, short GestPunctLucru)>();

            Console.WriteLine($"Filtered orders count: {orders.Count}");

            foreach (var order in orders)
            {
                var gestoareKey = (order.IdGest, order.GestPunctLucru);

                foreach (var product in order.Products)
                {
                    if (!gestoareMainCounts.ContainsKey(gestoareKey))
                    {
                        gestoareMainCounts[gestoareKey] = new Dictionary<decimal, int>();
                    }

                    // Counts every product line, so a product listed twice in one order adds two.
                    if (!gestoareMainCounts[gestoareKey].ContainsKey(product.Id))
                    {
                        gestoareMainCounts[gestoareKey][product.Id] = 0;
                    }
                    gestoareMainCounts[gestoareKey][product.Id]++;

                    if (!gestoareCounts.ContainsKey(gestoareKey))
                    {
                        gestoareCounts[gestoareKey] = new Dictionary<decimal, Dictionary<decimal, int>>();
                    }

                    if (!gestoareCounts[gestoareKey].ContainsKey(product.Id))
                    {
                        // Created even for single-product orders, which leaves an empty inner map;
                        // the second pass then yields no records for that product.
                        gestoareCounts[gestoareKey][product.Id] = new Dictionary<decimal, int>();
                    }

                    if (!productDetails.ContainsKey(product.Id))
                    {
                        productDetails[product.Id] = (product.Name, product.PunctLucru, order.IdGest, order.GestPunctLucru);
                    }

                    // For an order with A, B and C, A gains B:1 and C:1, B gains A:1 and C:1, and
                    // C gains A:1 and B:1; lines with the same id as the current product are
                    // skipped.
                    foreach (var relatedProduct in order.Products.Where(p => p.Id != product.Id))
                    {
                        if (!gestoareCounts[gestoareKey][product.Id].ContainsKey(relatedProduct.Id))
                        {
                            gestoareCounts[gestoareKey][product.Id][relatedProduct.Id] = 0;
                        }

                        gestoareCounts[gestoareKey][product.Id][relatedProduct.Id]++;
                    }
                }
            }

            var frequentlyBoughtTogether = new List<FrequentlyBoughtTogether>();

            foreach (var gestoareKey in gestoareCounts.Keys)
            {
                var gestoareResults = new List<FrequentlyBoughtTogether>();

                foreach (var productId in gestoareCounts[gestoareKey].Keys)
                {
                    var totalMainProductCount = gestoareMainCounts[gestoareKey][productId];

                    var relatedProductCounts = gestoareCounts[gestoareKey][productId]
                        .Select(kv => new
                        {
                            RelatedProductId = kv.Key,
                            Count = kv.Value
                        })
                        .ToList();

                    var totalRelatedCount = relatedProductCounts.Sum(rp => rp.Count);

                    // The score is this related product's share of all co-occurrences of the main
                    // product in the location. If A appeared with B three times and with C once, B
                    // scores 3/4 = 0.75 and C scores 0.25, so the scores for one main product sum
                    // to 1.
                    var newRecords = relatedProductCounts
                        .Select(rp => new
                        {
                            rp.RelatedProductId,
                            Score = (double)rp.Count / totalRelatedCount
                        })
                        .OrderByDescending(item => item.Score)
                        .ToList();

                    var topRelatedProducts = newRecords
                        .Take(topCount)
                        .ToList();

                    foreach (var relatedResult in topRelatedProducts)
                    {
                        // The related product always has an entry in productDetails, because it
                        // was itself a product of the same order in the first pass.
                        gestoareResults.Add(new FrequentlyBoughtTogether
                        {
                            GestId = gestoareKey.GestId,
                            GestPunctLucru = gestoareKey.GestPunctLucru,
                            MainProductId = productId,
                            MainPunctLucru = productDetails[productId].ProductPunctLucru,
                            RelatedProductId = relatedResult.RelatedProductId,
                            RelatedPunctLucru = productDetails[relatedResult.RelatedProductId].ProductPunctLucru,
                            Score = relatedResult.Score
                        });
                    }
                }

                // Grouping is by main product only, since the loop already runs inside a single
                // location.
                frequentlyBoughtTogether.AddRange(gestoareResults
                    .GroupBy(r => r.MainProductId)
                    .SelectMany(g => g.OrderByDescending(r => r.Score).Take(topCount)));
            }

            Console.WriteLine($"Frequently bought together count: {frequentlyBoughtTogether.Count}");

            return frequentlyBoughtTogether;
        }

        public async Task SaveFrequentlyBoughtTogetherAsync(List<FrequentlyBoughtTogether> frequentlyBoughtTogether)
        {
            // Groups follow the full location key, so each location keeps its own best five.
            var limitedResults = frequentlyBoughtTogether
                .GroupBy(f => new { f.GestId, f.GestPunctLucru, f.MainProductId })
                .SelectMany(g => g.OrderByDescending(f => f.Score).Take(5))
                .ToList();

            await _repository.SaveFrequentlyBoughtTogetherAsync(limitedResults);
        }

        public async Task<List<FrequentlyBoughtTogether>> GetTopFrequentlyBoughtTogetherAsync(short productPunctLucru, decimal productId, short gestPunctLucru, decimal gestId, int topCount = 5)
        {
            // Passes the arguments to the repository unchanged.
            return await _repository.GetTopFrequentlyBoughtTogetherAsync(productPunctLucru, productId, gestPunctLucru, gestId, topCount);
        }
        public async Task ComputeAndSaveFrequentlyBoughtTogetherAsync()
        {
            // Runs with the default topCount of 5, so each location and main product yields at
            // most five pairs before saving.
            var frequentlyBoughtTogether = await ComputeTopFrequentlyBoughtTogetherAsync();
            await SaveFrequentlyBoughtTogetherAsync(frequentlyBoughtTogether);
            // The count logged is of the computed list, before the per-group cap of five applied
            // in saving.
            Console.WriteLine($"Saved {frequentlyBoughtTogether.Count} frequently bought together records.");
        }
    }
}
