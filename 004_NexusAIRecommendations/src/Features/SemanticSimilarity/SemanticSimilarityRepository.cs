/*
 * Reads products, their gest assignments, recipes and stored semantic similarity scores through
 * one AppDbContext, and rewrites the similarity table. Products and gests are both keyed by a
 * (punct lucru, id) pair. Similarity lookups for a product list first load every row of the gest,
 * then narrow them down in memory. SaveTopSimilaritiesAsync replaces the entire table inside one
 * transaction.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.AI.Recommendations.Infrastructure.Data;
using Nexus.AI.Recommendations.Infrastructure.Models;

namespace Nexus.AI.Recommendations.Features.SemanticSimilarity;

public class SemanticSimilarityRepository
{
    private readonly AppDbContext _context;

    public SemanticSimilarityRepository(AppDbContext context)
    {
        _context = context;
        // The 60-second timeout applies to every command this context instance issues, including
        // the truncate and bulk insert below.
        _context.Database.SetCommandTimeout(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Builds one entry per gest, keyed (GestPunctLucru, GestId), listing the products linked to it
    /// in ProductGest with their Nomen3 names. Both join sides cast punct lucru to int so that the
    /// anonymous key types match.
    /// </summary>
    public async Task<Dictionary<(short, decimal), List<Product>>> GetProductsGroupedByGestAsync()
    {
        var raw = await (from pg in _context.ProductGest
            join n in _context.Nomen3 on new { Id = pg.ProductId, PunctLucru = (int)pg.ProductPunctLucru } equals new {Id= n.Id, PunctLucru = (int)n.PunctLucru}
            select new
            {
                GestId = pg.GestId,
                GestPunctLucru = pg.GestPunctLucru,
                ProductId = pg.ProductId,
                ProductPunctLucru = pg.ProductPunctLucru,
                ProductName = n.Denumire
            }).ToListAsync();

        // Grouping runs in memory after the whole join is loaded. Distinct removes duplicates only
        // as far as Product's equality allows.
        return raw.GroupBy(x => (x.GestPunctLucru, x.GestId))
            .ToDictionary(
                g => (g.Key.GestPunctLucru, g.Key.GestId),
                g => g.Select(x => new Product { Id = x.ProductId, PunctLucru = x.ProductPunctLucru, Name = x.ProductName, GestPunctLucru = x.GestPunctLucru }).Distinct().ToList()
            );

    }

    /// <summary>
    /// Returns null when no Nomen3 row matches. The gestId is used only to pick the recipe.
    /// </summary>
    public async Task<Product?> GetProductAsync(decimal productId, short punctLucru, decimal gestId)
    {
        var existingProduct = await (from n in _context.Nomen3
           where n.Id == productId && n.PunctLucru == punctLucru 
           select new Product
           {
               Id = n.Id,
               PunctLucru = n.PunctLucru,
               Name = n.Denumire,
               Description = n.Descriere
           }).FirstOrDefaultAsync();

        if (existingProduct != null)
        {

            // The recipe is fetched only for an existing product, so a missing product costs one
            // query.
            existingProduct.Recipe = await GetRecipeAsync(productId, punctLucru, gestId);
        }
        return existingProduct;

    }

    /// <summary>
    /// Takes the first Catret row matching product id and gest id. It then collects the Nomen3
    /// names of that recipe's CatretLin components, limited to the recipe's own punct lucru.
    /// </summary>
    private async Task<string?> GetRecipeAsync(decimal productId, short punctLucru, decimal gestId)
    {
        var catret = await _context.Catret.FirstOrDefaultAsync(c => c.ProductId == productId && c.GestId == gestId);
        if (catret == null)
            return null;

        var componentNames = await (
            from cl in _context.CatretLin
            join n in _context.Nomen3 on new { Id = cl.ProdusId, PunctLucru = cl.ProductPunctLucru } equals new { Id = n.Id, PunctLucru = n.PunctLucru }
            where cl.RetetaId == catret.Id && cl.PunctLucru == (int)catret.PunctLucru
            select n.Denumire
        ).ToListAsync();

        // For example, components "A" and "B" give "A, B". A recipe with no lines returns null,
        // the same as having no recipe.
        return componentNames.Any() ? string.Join(", ", componentNames) : null;
    }

    /// <summary>
    /// No ordering is applied, so when a product is linked to several gests, the first row the
    /// database returns decides the result.
    /// </summary>
    public async Task<(short PunctLucru, decimal GestId)?> GetGestForProductAsync(short punctLucru, decimal productId)
    {
        var productGest = await _context.ProductGest
            .FirstOrDefaultAsync(pg => pg.ProductPunctLucru == punctLucru && pg.ProductId == productId);
        return productGest == null ? null : (productGest.GestPunctLucru, productGest.GestId);
    }

    /// <summary>
    /// Merges products assigned to the gest with products invoiced to clients whose GestId matches.
    /// The second query matches clients on GestId alone.
    /// </summary>
    public async Task<List<Product>> GetProductsByGestAsync(short punctLucru, decimal gestId)
    {
        var productList = await (
            from pg in _context.ProductGest
            join n in _context.Nomen3 on new { Id = pg.ProductId, PunctLucru = pg.ProductPunctLucru }
                equals new { Id = n.Id, PunctLucru = n.PunctLucru }
            where pg.GestPunctLucru == punctLucru && pg.GestId == gestId
            select new Product
            {
                Id = n.Id,
                PunctLucru = n.PunctLucru,
                Name = n.Denumire
            }
        ).ToListAsync();


        var aditionalProductList = await (
           from lfc in _context.LinFactClientiView
           join c in _context.ClientiView on new { ClientId = lfc.ClientId, PunctLucruClient = lfc.PunctLucruClient }
               equals new { ClientId = c.Id, PunctLucruClient = c.PunctLucru }
           where c.GestId == gestId
           join n in _context.Nomen3 on new { Id = lfc.ProdusId, PunctLucru = lfc.PunctLucruProdus }
                   equals new { Id = n.Id, PunctLucru = n.PunctLucru }
           select new Product
           {
               Id = n.Id,
               PunctLucru = n.PunctLucru,
               Name = n.Denumire,
           }
       ).ToListAsync();

        // Union already drops duplicates by Product equality and keeps first-seen order, so the
        // Distinct adds nothing further.
        return productList.Union(aditionalProductList).Distinct().ToList();
    }

    public async Task<Dictionary<(short, decimal), List<SemanticSimilarity>>> GetSimilaritiesForProductListAsync(
        List<(short, decimal)> products, short gestPunctLucru, decimal gestId)
    {
        // A list of composite keys does not translate to SQL: the gest's rows are loaded and
        // matched to the product list in memory.
        var similarities = (await _context.SemanticSimilarities
            .Where(s => s.GestPunctLucru == gestPunctLucru && s.GestId == gestId)
            .ToListAsync())
            .Where(s => products.Any(p => p.Item1 == s.MainPunctLucru && p.Item2 == s.MainId));

        // Each key's list is sorted highest score first. Products without similarity rows get no
        // key at all.
        return similarities
            .GroupBy(s => (s.MainPunctLucru, s.MainId))
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(s => s.Score).ToList()
            );
    }

    public async Task<List<SemanticSimilarity>> GetSimilaritiesByGestAsync(short gestPunctLucru, decimal gestId)
    {
        return await _context.SemanticSimilarities
            .Where(s => s.GestPunctLucru == gestPunctLucru && s.GestId == gestId)
            .OrderBy(s => s.MainId)
            .ThenByDescending(s => s.Score)
            .ToListAsync();
    }

    /// <summary>
    /// The limit is global, not per product. For example, 3 products with topCount 5 keep the best
    /// 15 rows overall, so one product may get more than 5 and another none.
    /// </summary>
    public async Task<List<SemanticSimilarity>> GetTopSimilarProductsForListAsync(List<(short, decimal)> products,
    short gestPunctLucru, decimal gestId, int topCount = 5)
    {
        return (await _context.SemanticSimilarities
            .Where(s => s.GestPunctLucru == gestPunctLucru &&
                        s.GestId == gestId)
            .ToListAsync())
            .Where(s => products.Any(p => p.Item1 == s.MainPunctLucru && p.Item2 == s.MainId))
            .OrderByDescending(s => s.Score)
                .Take(topCount * products.Count)
            .ToList();
    }

    /// <summary>
    /// Not filtered by gest. Take runs before Distinct, so the same SimilarId stored under several
    /// gests can yield fewer than topCount ids. Self-matches are excluded by id only.
    /// </summary>
    public async Task<List<decimal>> GetTopSimilarProductIdsAsync(short punctLucru, decimal productId, int topCount = 5)
    {
        return await _context.SemanticSimilarities
                .Where(s => s.MainId == productId && s.MainPunctLucru == punctLucru &&
                            s.SimilarId != productId)
                .OrderByDescending(s => s.Score)
                .Take(topCount)
                .Select(s => s.SimilarId)
                .Distinct()
                .ToListAsync();
    }

    /// <summary>
    /// The truncate clears rows for every gest, not just those in the dictionary. Rows repeated
    /// across lists collapse to the first occurrence of each full key.
    /// </summary>
    public async Task SaveTopSimilaritiesAsync(Dictionary<(short, decimal), List<SemanticSimilarity>> topSimilarities)
    {
        using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // Clear existing data
            await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE ai.semantic_similarity;");

            // Insert new similarities
            var similaritiesToInsert = topSimilarities.Values
                .SelectMany(list => list)
                .DistinctBy(s => new { s.GestPunctLucru, s.GestId, s.MainPunctLucru, s.MainId, s.SimilarPunctLucru, s.SimilarId })
                .ToList();
            if (similaritiesToInsert.Any())
            {
                await _context.SemanticSimilarities.AddRangeAsync(similaritiesToInsert);
            }

            // SaveChanges runs even with nothing added, so an empty dictionary commits an empty
            // table.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            // On any failure the transaction is rolled back and the original exception is
            // rethrown.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
