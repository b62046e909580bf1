/*
 * Maps one company database for Entity Framework Core: catalogue, receipt, recipe and nutrition
 * tables through attribute-mapped classes, and four ai score tables through OnModelCreating.
 * GetProductSalesWithTimeAsync is the one query built here; it joins receipts, their lines and
 * products in the database and returns flat rows in memory.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.AI.Recommendations.Infrastructure.Models;
using FrequentlyBoughtTogetherRow = Nexus.AI.Recommendations.Features.FrequentlyBoughtTogether.FrequentlyBoughtTogether;
using NutritionalSimilarityRow = Nexus.AI.Recommendations.Features.NutritionalSimilarity.NutritionalSimilarity;
using ProductHourlyPopularityRow = Nexus.AI.Recommendations.Features.Popularity.ProductHourlyPopularity;
using SemanticSimilarityRow = Nexus.AI.Recommendations.Features.SemanticSimilarity.SemanticSimilarity;

namespace Nexus.AI.Recommendations.Infrastructure.Data;

/// <summary>
/// One company database: the sales and catalogue it reads and the ai tables it writes.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// The connection and provider come entirely from the options passed in.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() when read; the keyless sets (lines, recipe lines, the
    /// view classes and nutrition metrics) can be queried but not tracked for saving.
    /// </summary>
    public DbSet<BonVanzare> BonuriVanzare => Set<BonVanzare>();
    public DbSet<LinieBon> LiniiBonuri => Set<LinieBon>();
    public DbSet<Produs> Produse => Set<Produs>();
    public DbSet<ProductGestModel> ProductGest => Set<ProductGestModel>();
    public DbSet<Nomen3> Nomen3 => Set<Nomen3>();
    public DbSet<Catret> Catret => Set<Catret>();
    public DbSet<CatretLin> CatretLin => Set<CatretLin>();
    public DbSet<LinFactClienti> LinFactClientiView => Set<LinFactClienti>();
    public DbSet<ClientiView> ClientiView => Set<ClientiView>();
    public DbSet<KioskMetriciNutriInfoProdus> KioskMetriciNutriInfoProdus => Set<KioskMetriciNutriInfoProdus>();
    public DbSet<KioskNutriInfo> KioskNutriInfo => Set<KioskNutriInfo>();
    /// <summary>
    /// Their keys and column names come from OnModelCreating below.
    /// </summary>
    public DbSet<FrequentlyBoughtTogetherRow> FrequentlyBoughtTogether => Set<FrequentlyBoughtTogetherRow>();
    public DbSet<ProductHourlyPopularityRow> ProductHourlyPopularities => Set<ProductHourlyPopularityRow>();
    public DbSet<SemanticSimilarityRow> SemanticSimilarities => Set<SemanticSimilarityRow>();
    public DbSet<NutritionalSimilarityRow> NutritionalSimilarities => Set<NutritionalSimilarityRow>();

    /// <summary>
    /// Every sold receipt line with its product name, the receipt's gest and its time.
    /// </summary>
    public Task<List<ProductSaleWithTime>> GetProductSalesWithTimeAsync() =>
        (from b in BonuriVanzare
         join l in LiniiBonuri on new { b.BonId, b.PunctLucruGestiune } equals new { l.BonId, l.PunctLucruGestiune }
         join p in Produse on new { l.ProdusId, l.PunctLucruGestiune } equals new { p.ProdusId, p.PunctLucruGestiune }
         select new ProductSaleWithTime
         {
             // The anonymous key members must match by name and type on both sides: a line joins
             // its receipt on (BonId, pct_lcr) and its product on (id_pr, the line's pct_lcr).
             // Both joins are inner, so a line with no receipt or no product is dropped. Each
             // remaining line gives one row, so a product sold on three lines yields three rows,
             // and ToListAsync loads them all.
             ProductId = l.ProdusId,
             PunctLucru = l.PunctLucruGestiune,
             ProductName = p.Denumire,
             GestId = b.GestId,
             OrderTime = b.DataOraEmitere
         }).ToListAsync();

    /// <summary>
    /// Each ai entity gets a composite key of the gest, main product and related product pairs
    /// (plus HourInterval for popularity), so each combination holds one score, and adding a second
    /// row with the same key in one context throws. Columns pl_* hold the short workplace part and
    /// id_* the decimal id.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<FrequentlyBoughtTogetherRow>(e =>
        {
            e.ToTable("frequently_bought_together", "ai");
            e.HasKey(x => new { x.GestPunctLucru, x.GestId, x.MainPunctLucru, x.MainProductId, x.RelatedPunctLucru, x.RelatedProductId });
            e.Property(x => x.GestPunctLucru).HasColumnName("pl_gest");
            e.Property(x => x.GestId).HasColumnName("id_gest");
            e.Property(x => x.MainPunctLucru).HasColumnName("pl_pr");
            e.Property(x => x.MainProductId).HasColumnName("id_pr");
            e.Property(x => x.RelatedPunctLucru).HasColumnName("pl_sim");
            e.Property(x => x.RelatedProductId).HasColumnName("id_sim");
            e.Property(x => x.Score).HasColumnName("score");
        });

        modelBuilder.Entity<ProductHourlyPopularityRow>(e =>
        {
            e.ToTable("product_hourly_popularity", "ai");
            // HourInterval is part of the key, so each product has one row per interval at each
            // gest.
            e.HasKey(x => new { x.GestPunctLucru, x.GestId, x.ProductPunctLucru, x.ProductId, x.HourInterval });
            e.Property(x => x.GestPunctLucru).HasColumnName("pl_gest");
            e.Property(x => x.GestId).HasColumnName("id_gest");
            e.Property(x => x.ProductPunctLucru).HasColumnName("pl_pr");
            e.Property(x => x.ProductId).HasColumnName("id_pr");
            e.Property(x => x.HourInterval).HasColumnName("hour_interval");
            e.Property(x => x.SalesCount).HasColumnName("sales_count");
            e.Property(x => x.PopularityScore).HasColumnName("popularity_score");
        });

        // Same column names as frequently_bought_together, with MainId and SimilarId in place of
        // the product id properties.
        modelBuilder.Entity<SemanticSimilarityRow>(e =>
        {
            e.ToTable("semantic_similarity", "ai");
            e.HasKey(x => new { x.GestPunctLucru, x.GestId, x.MainPunctLucru, x.MainId, x.SimilarPunctLucru, x.SimilarId });
            e.Property(x => x.GestPunctLucru).HasColumnName("pl_gest");
            e.Property(x => x.GestId).HasColumnName("id_gest");
            e.Property(x => x.MainPunctLucru).HasColumnName("pl_pr");
            e.Property(x => x.MainId).HasColumnName("id_pr");
            e.Property(x => x.SimilarPunctLucru).HasColumnName("pl_sim");
            e.Property(x => x.SimilarId).HasColumnName("id_sim");
            e.Property(x => x.Score).HasColumnName("score");
        });

        // Same key and columns as semantic_similarity; only the table differs.
        modelBuilder.Entity<NutritionalSimilarityRow>(e =>
        {
            e.ToTable("nutritional_similarity", "ai");
            e.HasKey(x => new { x.GestPunctLucru, x.GestId, x.MainPunctLucru, x.MainId, x.SimilarPunctLucru, x.SimilarId });
            e.Property(x => x.GestPunctLucru).HasColumnName("pl_gest");
            e.Property(x => x.GestId).HasColumnName("id_gest");
            e.Property(x => x.MainPunctLucru).HasColumnName("pl_pr");
            e.Property(x => x.MainId).HasColumnName("id_pr");
            e.Property(x => x.SimilarPunctLucru).HasColumnName("pl_sim");
            e.Property(x => x.SimilarId).HasColumnName("id_sim");
            e.Property(x => x.Score).HasColumnName("score");
        });
    }
}
