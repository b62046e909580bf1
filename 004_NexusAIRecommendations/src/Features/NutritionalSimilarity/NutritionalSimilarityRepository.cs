/*
 * Reads and writes the data behind nutritional similarity through one EF Core context. The reads
 * cover products that have nutrition metrics, their stock rows, names, nutrition info and the
 * stored similarity rows. The write replaces the whole similarity table inside a single
 * transaction, so readers of the table see either the old set or the new one. Lookups of stored
 * similarities return the highest-scoring matches for one product in one gest.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.AI.Recommendations.Infrastructure.Data;
using Nexus.AI.Recommendations.Infrastructure.Models;

namespace Nexus.AI.Recommendations.Features.NutritionalSimilarity
{

    public class NutritionalSimilarityRepository
    {
        private readonly AppDbContext _context;

        public NutritionalSimilarityRepository(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The dictionary keys are ignored; only the lists are flattened. Rows that repeat all six
        /// key fields keep their first occurrence, and an empty input leaves the table empty.
        /// </summary>
        public async Task SaveNutritionalSimilaritiesAsync(Dictionary<decimal, List<NutritionalSimilarity>> nutritionalSimilarities)
        {
            // Start a transaction to ensure atomicity
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {

                // Every call clears all existing rows first, so each save replaces the previous
                // result instead of merging with it.
                await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE ai.nutritional_similarity;");

                // Flatten all similarities into a single sequence, remove duplicates using anonymous type
                var allSimilarities = nutritionalSimilarities.Values
                    .SelectMany(list => list)
                    .DistinctBy(s => new { s.GestPunctLucru, s.GestId, s.MainPunctLucru, s.MainId, s.SimilarPunctLucru, s.SimilarId })
                    .ToList();

                // Add the similarities to the database
                if (allSimilarities.Any())
                {
                    // AddRangeAsync only starts tracking the rows; they are inserted when
                    // SaveChangesAsync runs.
                    await _context.NutritionalSimilarities.AddRangeAsync(allSimilarities);
                }

                // Save changes to the database
                await _context.SaveChangesAsync();

                // Commit the transaction
                await transaction.CommitAsync();
            }
            catch (Exception ex)
            {
                // Rollback the transaction if an exception occurs
                await transaction.RollbackAsync();
                Console.WriteLine($"Error saving nutritional similarities: {ex.Message}");
                // A bare throw keeps the original stack trace for the caller.
                throw; // Re-throw the exception after logging
            }
        }
        public async Task<List<NutritionalSimilarity>> GetNutritionalSimilaritiesAsync()
        {
            return await _context.NutritionalSimilarities.ToListAsync();
        }

        /// <summary>
        /// The inner join on both PunctLucru and Id keeps only products with at least one
        /// nutrition-metric row. Distinct collapses products that have several such rows into a
        /// single pair.
        /// </summary>
        public async Task<List<(short PunctLucru, decimal Id)>> GetValidProductIdsAsync()
        {
            var productIds = await _context.Nomen3
                .Join(
                    _context.KioskMetriciNutriInfoProdus,
                    n => new { n.PunctLucru, n.Id },
                    m => new { PunctLucru = m.Nomen3PunctLucru, Id = m.Nomen3Id },
                    (n, m) => new { n.PunctLucru, n.Id })
                .Distinct()
                .ToListAsync();

            return productIds.Select(x => (x.PunctLucru, x.Id)).ToList();
        }

        /// <summary>
        /// Ids are sent in chunks of 500 to keep each Contains list bounded. For example, 1,234 ids
        /// run three queries covering 0–499, 500–999 and 1000–1233. Rows match on ProductId alone,
        /// not on PunctLucru.
        /// </summary>
        public async Task<List<ProductGestModel>> GetProductsAsync(List<decimal> validProductIds)
        {
            var result = new List<ProductGestModel>();
            var batchSize = 500;
            for (int i = 0; i < validProductIds.Count; i += batchSize)
            {
                var batch = validProductIds.Skip(i).Take(batchSize).ToList();
                var products = await _context.ProductGest
                    .Where(p => batch.Contains(p.ProductId))
                    .ToListAsync();
                result.AddRange(products);
            }
            return result;
        }

        /// <summary>
        /// The whole nutrition table is loaded first, and the filter on the (PunctLucru, Id) pairs
        /// then runs in memory. Each row is checked against every pair in the list.
        /// </summary>
        public async Task<List<Infrastructure.Data.KioskMetriciNutriInfoProdus>> GetNutritionalInfoAsync(List<(short PunctLucru, decimal Id)> validProductIds)
        {
            var validProductIdsList = validProductIds.Select(x => new { PunctLucru = x.PunctLucru, Id = x.Id }).ToList();

            return (await _context.KioskMetriciNutriInfoProdus
                .ToListAsync())
                .Where(k => validProductIdsList.Any(v => v.PunctLucru == k.Nomen3PunctLucru && v.Id == k.Nomen3Id))
                .ToList();
        }


        public async Task<List<Infrastructure.Data.KioskNutriInfo>> GetNutriInfosAsync()
        {
            return await _context.KioskNutriInfo.ToListAsync();
        }

        public async Task<Dictionary<decimal, string>> GetProductNamesAsync(List<decimal> validProductIds)
        {
            // Only Id is used as the key: when two Nomen3 rows share an Id under different
            // PunctLucru values, the first name is kept.
            return (await _context.Nomen3
                .Where(n => validProductIds.Contains(n.Id))
                .ToListAsync())
                .DistinctBy(n => n.Id)
                .ToDictionary(n => n.Id, n => n.Denumire);
        }

        public async Task<int> GetProductGestCountAsync()
        {
            return await _context.ProductGest.CountAsync();
        }

        /// <summary>
        /// Only the first ProductGest row is checked, to see whether its ProductId appears as a
        /// Nomen3 Id. An empty table logs a message and returns false.
        /// </summary>
        public async Task<bool> CheckProductIdMatchAsync()
        {
            var sampleProductGest = await _context.ProductGest.FirstOrDefaultAsync();
            if (sampleProductGest == null)
            {
                Console.WriteLine("No records found in ProductGest table.");
                return false;
            }

            var matchingNomen = await _context.Nomen3.FirstOrDefaultAsync(n => n.Id == sampleProductGest.ProductId);
            return matchingNomen != null;
        }

        /// <summary>
        /// Rows are matched on both the main product and the gest, then sorted by Score from
        /// highest to lowest. Fewer than topCount rows come back when fewer exist.
        /// </summary>
        public async Task<List<NutritionalSimilarity>> GetTopNutritionalSimilaritiesAsync(short productPunctLucru, decimal productId, short gestPunctLucru, decimal gestId, int topCount = 5)
        {
            return await _context.NutritionalSimilarities
                .Where(ns => (int)ns.MainPunctLucru == productPunctLucru && ns.MainId == productId && (int)ns.GestPunctLucru == gestPunctLucru && ns.GestId == gestId)
                .OrderByDescending(ns => ns.Score)
                .Take(topCount)
                .ToListAsync();
        }
    }
}
