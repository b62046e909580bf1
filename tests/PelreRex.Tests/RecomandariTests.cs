/*
 * Checks the recommendation jobs against a company database that the constructor rebuilds before
 * each test: hourly popularity, frequently-bought-together pairs, name-embedding similarity and
 * nutrient similarity. Each test computes through a service over a repository on a new
 * AppDbContext. It then reads the saved rows back, which the row helpers sort and flatten into
 * strings to compare with the expected constants. One test runs the whole REC task through
 * TaskMain.Run, with the application role read from Program.Config, which it swaps and restores.
 * The last two tests check how UseAppRole sets and unsets the role as connections open, close and
 * return to the pool.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Nexus.AI.Recommendations.Features.FrequentlyBoughtTogether;
using Nexus.AI.Recommendations.Features.NutritionalSimilarity;
using Nexus.AI.Recommendations.Features.Popularity;
using Nexus.AI.Recommendations.Features.SemanticSimilarity;
using Nexus.AI.Recommendations.Infrastructure.Data;
using Serilog.Events;
using SmartComponents.LocalEmbeddings;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// 004's recommendations on a company database of the stand-in (006_PelreRex/sql/societate/07_recomandari.sql):
/// the REC task, each compute-and-save job and read method through its service and repository, and the
/// application role set around the connections. Gest 1/100 sells on six receipts (the sixth, tip_bon 5, is
/// left out of the pairs); gest 1/200 holds two products; Ceai de menta reaches gest 100 only through a client's invoice.
/// </summary>
[Collection("PelreRex")]
public class RecomandariTests
{
    /// <summary>
    /// Every Context opens this catalog, and the REC test registers it as a company, so the task
    /// and the direct service calls work on the same rows.
    /// </summary>
    const string Db = "firma_rec";
    /// <summary>
    /// Product ids and names written to dbo.nomen3 (id 9 is absent). The semantic tests embed these
    /// same strings to build their expected scores, so renaming a product here changes both sides
    /// of those comparisons.
    /// </summary>
    static readonly Dictionary<decimal, string> Names = new()
    {
        [1] = "Espresso", [2] = "Cappuccino", [3] = "Croissant cu unt", [4] = "Briosa cu ciocolata", [5] = "Apa minerala",
        [6] = "Ceai de menta", [7] = "Suc de portocale", [8] = "Ceai negru", [10] = "Cafea boabe", [11] = "Lapte", [12] = "Unt", [13] = "Faina",
    };
    readonly StandIn _standIn;

    /// <summary>
    /// xUnit builds a new instance for each test, so this setup runs before every test and each one
    /// starts from the same data with no saved recommendations.
    /// </summary>
    public RecomandariTests(StandIn standIn)
    {
        _standIn = standIn;
        var script = StandIn.Societate("07_recomandari.sql");
        // Creates the database if missing, runs the schema script, then deletes and reinserts
        // every seeded table and empties the four ai tables. Receipts 1-2 fall in hour 8, 3-4 in
        // hour 9 and 5-6 in hour 14. Recipe 1 gives Cappuccino (2) the components Cafea boabe and
        // Lapte. Client 7 of gest 100 is invoiced Ceai de menta (6), which gest 100 does not hold.
        // Only products 1 to 4 get nutrient rows.
        standIn.Exec($"IF DB_ID('{Db}') IS NULL CREATE DATABASE {Db}\nGO\nUSE {Db}\nGO\n{script}\nGO\n" + @"
DELETE FROM dbo.nomen3
INSERT INTO dbo.nomen3 (pct_lcr, id, denumire, descriere) VALUES " + string.Join(", ", Names.Select(n => $"(1, {n.Key}, '{n.Value}', NULL)")) + @"
UPDATE dbo.nomen3 SET descriere = 'Cafea cu lapte spumat' WHERE id = 2
DELETE FROM dbo.produse_gestiuni
INSERT INTO dbo.produse_gestiuni (pl_pr, id_pr, pl_gest, id_gest) VALUES (1, 1, 1, 100), (1, 2, 1, 100), (1, 3, 1, 100), (1, 4, 1, 100), (1, 5, 1, 100),
 (1, 7, 1, 100), (1, 8, 1, 100), (1, 1, 1, 200), (1, 5, 1, 200)
DELETE FROM dbo.bonuri_vanzare
INSERT INTO dbo.bonuri_vanzare (pct_lcr, id, tip_bon, id_gest, data_ora_emitere) VALUES
 (1, 1, 1, 100, '2026-12-01 08:15:00'), (1, 2, 1, 100, '2026-12-01 08:40:00'), (1, 3, 1, 100, '2026-12-01 09:10:00'),
 (1, 4, 1, 100, '2026-12-01 09:30:00'), (1, 5, 1, 100, '2026-12-01 14:05:00'), (1, 6, 5, 100, '2026-12-01 14:30:00')
DELETE FROM dbo.linii_bonuri
INSERT INTO dbo.linii_bonuri (pct_lcr, id_bon, id_pr) VALUES
 (1, 1, 1), (1, 1, 3), (1, 2, 2), (1, 2, 3), (1, 3, 1), (1, 3, 3), (1, 3, 5), (1, 4, 2), (1, 5, 5), (1, 5, 4), (1, 6, 1), (1, 6, 4)
DELETE FROM dbo.catret
INSERT INTO dbo.catret (pct_lcr, id, id_pr, id_gest) VALUES (1, 1, 2, 100)
DELETE FROM dbo.catretlin
INSERT INTO dbo.catretlin (pct_lcr, id_catret, pl_pr, id_pr) VALUES (1, 1, 1, 10), (1, 1, 1, 11)
DELETE FROM dbo.clienti
INSERT INTO dbo.clienti (pct_lcr, id, id_gest) VALUES (1, 7, 100)
DELETE FROM dbo.lin_fact_clienti
INSERT INTO dbo.lin_fact_clienti (pl_cli, id_cli, pl_pr, id_pr) VALUES (1, 7, 1, 6)
DELETE FROM kiosk.nutri_info
INSERT INTO kiosk.nutri_info (id, denumire) VALUES (1, 'Energie kcal'), (2, 'Proteine g'), (3, 'Grasimi g')
DELETE FROM kiosk.metrici_nutri_info_produs
INSERT INTO kiosk.metrici_nutri_info_produs (pl_nomen3, id_nomen3, id_nutri, cantitate) VALUES
 (1, 1, 1, 5), (1, 2, 1, 80), (1, 2, 2, 4), (1, 2, 3, 4), (1, 3, 1, 300), (1, 3, 2, 6), (1, 3, 3, 16), (1, 4, 1, 320), (1, 4, 2, 5), (1, 4, 3, 16)
DELETE FROM ai.product_hourly_popularity
DELETE FROM ai.frequently_bought_together
DELETE FROM ai.semantic_similarity
DELETE FROM ai.nutritional_similarity");
        // Discards events queued by the setup or by earlier tests before this test runs.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Copies the shared Sql connection string, switching its catalog to the test database and
    /// tagging the sessions with an application name.
    /// </summary>
    static string ConnectionString(string db = Db) =>
        new SqlConnectionStringBuilder(Sql.ConnectionString) { InitialCatalog = db, ApplicationName = "rec-tests" }.ConnectionString;

    /// <summary>
    /// A new context on each call. UseAppRole is applied even with no role, and the role tests show
    /// that a missing or empty password leaves the session as dbo.
    /// </summary>
    static AppDbContext Context(string role = null, string password = null) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlServer(ConnectionString()).UseAppRole(role, password).Options);

    /// <summary>
    /// At most three decimals in invariant culture, matching the constants: 2/3 gives "0.667", 1.0
    /// gives "1" and 0.25 stays "0.25".
    /// </summary>
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each entry is product@hour:lines:share. Hour 8 holds four lines (receipts 1 and 2), two of
    /// them Croissant (3), so 3@8 is 2/4 = 0.5. Hour 14 also counts receipt 6, which gives the
    /// Briosa (4) two of four lines.
    /// </summary>
    const string Popularity = "1@8:1:0.25 1@9:1:0.25 1@14:1:0.25 2@8:1:0.25 2@9:1:0.25 3@8:2:0.5 3@9:1:0.25 4@14:2:0.5 5@9:1:0.25 5@14:1:0.25";
    /// <summary>
    /// Each entry is main&gt;related:score, the related product's co-purchases over all of the main
    /// product's co-purchases. Croissant (3) shares receipts 1 and 3 with Espresso, receipt 2 with
    /// Cappuccino and receipt 3 with water: 2/4, 1/4 and 1/4.
    /// </summary>
    const string Pairs = "1>3:0.667 1>5:0.333 2>3:1 3>1:0.5 3>2:0.25 3>5:0.25 4>5:1 5>1:0.333 5>3:0.333 5>4:0.333";
    // 1 - the mean relative difference over the nutrients either has: Croissant/Briosa (20/320 + 1/6 + 0) / 3
    const string Nutrients = "1>2:0.021 1>3:0.006 1>4:0.005 2>1:0.021 2>3:0.394 2>4:0.433 3>1:0.006 3>2:0.394 3>4:0.924 4>1:0.005 4>2:0.433 4>3:0.924";

    /// <summary>
    /// Reads without tracking, then sorts in memory by product and hour before flattening, so the
    /// comparison does not depend on the order the database returns rows.
    /// </summary>
    static string PopularityRows(AppDbContext ctx) => string.Join(" ", ctx.ProductHourlyPopularities.AsNoTracking().AsEnumerable()
        .OrderBy(p => p.ProductId).ThenBy(p => p.HourInterval).Select(p => $"{p.ProductId}@{p.HourInterval}:{p.SalesCount}:{F(p.PopularityScore)}"));

    /// <summary>
    /// The same flattening for pairs, sorted by main and then related product, in the format of
    /// Pairs.
    /// </summary>
    static string PairRows(AppDbContext ctx) => string.Join(" ", ctx.FrequentlyBoughtTogether.AsNoTracking().AsEnumerable()
        .OrderBy(p => p.MainProductId).ThenBy(p => p.RelatedProductId).Select(p => $"{p.MainProductId}>{p.RelatedProductId}:{F(p.Score)}"));

    /// <summary>
    /// The same flattening for nutrient similarities, sorted by main and then similar id, in the
    /// format of Nutrients.
    /// </summary>
    static string NutrientRows(AppDbContext ctx) => string.Join(" ", ctx.NutritionalSimilarities.AsNoTracking().AsEnumerable()
        .OrderBy(p => p.MainId).ThenBy(p => p.SimilarId).Select(p => $"{p.MainId}>{p.SimilarId}:{F(p.Score)}"));

    /// <summary>
    /// Two companies share one REC task. firma_rec_goala is created empty, so its queries fail;
    /// firma_rec holds the seeded data. The run must log the first company's failure, fill all four
    /// ai tables of the second, and end with status 0.
    /// </summary>
    [Fact]
    public async Task RecTaskFillsTheFourAiTablesOfEachCompanyUnderTheAppRole()
    {
        // a company whose database lacks the tables fails alone; the task goes on with the next one
        _standIn.Exec(@"IF DB_ID('firma_rec_goala') IS NULL CREATE DATABASE firma_rec_goala
GO
USE xecutive
DELETE FROM dbo.tasks WHERE name = 'Recomandari'
DELETE FROM dbo.societati WHERE denumire LIKE 'firma_rec%'
INSERT INTO dbo.societati (denumire) VALUES ('firma_rec_goala'), ('firma_rec')
INSERT INTO dbo.tasks (name, type) VALUES ('Recomandari', 'REC')
INSERT INTO dbo.tasks_societati (id_task, id_soc) SELECT t.id, s.id FROM dbo.tasks t, dbo.societati s WHERE t.name = 'Recomandari' AND s.denumire LIKE 'firma_rec%'");
        int id = Sql.ExecuteScalar<int>("SELECT id FROM xecutive.dbo.tasks WHERE name = 'Recomandari'");
        var config = Program.Config;
        // Program.Config is static and gives the task its application role settings. The previous
        // value is kept and put back in finally, so later tests see it unchanged even if the run
        // throws.
        Program.Config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["sql-approle-name"] = "pelrerex_ai", ["sql-approle-password"] = "Parola123",
        }).Build();
        try
        {
            await TaskMain.Run<TaskRecomandariProduse>(new TaskInfo { Id = id, Name = "Recomandari", Type = "REC", StartTime = DateTime.Now }, CancellationToken.None);
        }
        finally { Program.Config = config; }

        using var ctx = Context();
        Assert.Equal(Popularity, PopularityRows(ctx));
        Assert.Equal(Pairs, PairRows(ctx));
        // 37 rows: gest 100's seven products keep five neighbours each (35), and gest 200's two
        // products keep one each (2).
        Assert.Equal(37, ctx.SemanticSimilarities.Count());
        Assert.Equal(Nutrients, NutrientRows(ctx));
        var log = _standIn.Messages("REC Recomandari");
        Assert.Contains("Recomandarile produselor au fost salvate", log);
        // The empty company's failure is logged as an error that names a table it lacks, yet the
        // run continues to the next company.
        Assert.Contains(_standIn.Messages("REC Recomandari", LogEventLevel.Error), m => m.Contains("bonuri_vanzare"));
        Assert.Equal(0, Sql.ExecuteScalar<int>("SELECT status FROM xecutive.dbo.tasks WHERE id = @id", [new SqlParameter("@id", id)]));
    }

    [Fact]
    public async Task HourlyPopularityIsEachProductsShareOfItsHoursSales()
    {
        using var ctx = Context();
        // Popularity counts every receipt line, tip_bon 5 included, grouped by the hour of the
        // receipt.
        await new PopularityService(new PopularityRepository(ctx)).ComputeAndSaveHourlyProductPopularityAsync();

        // every line counts (the tip_bon 5 receipt too); the shares of one hour add up to 1
        Assert.Equal(Popularity, PopularityRows(ctx));
        // Each share is the product's lines over the hour's total lines, so the shares within one
        // hour sum to 1 (checked to six decimals).
        Assert.All(ctx.ProductHourlyPopularities.AsEnumerable().GroupBy(p => p.HourInterval), h => Assert.Equal(1, h.Sum(p => p.PopularityScore), 6));
    }

    [Fact]
    public async Task PopularityReadsWeighTheHoursAroundTheRequestedTime()
    {
        using var ctx = Context();
        var service = new PopularityService(new PopularityRepository(ctx));
        // The weighted reads use the rows saved here, so the compute call has to come first. For
        // Croissant at 08:30: (0.6827 × 0.5 + 0.1573 × 0.25) / (0.6827 + 0.1573) = 0.380675 / 0.84
        // = 0.45318, the weights of its two selling hours only.
        await service.ComputeAndSaveHourlyProductPopularityAsync();

        // at 08:30 the bell (sd 0.5 h) puts 0.6827 on hour 8 (share 0.5) and 0.1573 on hour 9 (share 0.25)
        Assert.Equal(0.45318, await service.GetWeightedPopularityScoreAsync(1, 3, 1, 100, new TimeSpan(8, 30, 0)), 5);
        // only the hours with sales count: at 03:00 the Briosa's one hour (14) is the whole weight, or nothing at all
        Assert.Equal(0, await service.GetWeightedPopularityScoreAsync(1, 4, 1, 100, new TimeSpan(3, 0, 0)));
        // At 14:15 the Briosa's only hour with sales is hour 14, so its full share of 0.5 comes
        // back.
        Assert.Equal(0.5, await service.GetWeightedPopularityScoreAsync(1, 4, 1, 100, new TimeSpan(14, 15, 0)), 6);
        // Ceai de menta (6) has no popularity rows, so the read gives 0.
        Assert.Equal(0, await service.GetWeightedPopularityScoreAsync(1, 6, 1, 100, new TimeSpan(8, 30, 0)));

        var repository = new PopularityRepository(ctx);
        Assert.Equal(0.5, (await repository.GetProductHourlyPopularityByGestAsync(1, 100))[0].PopularityScore);
        // The values match each product's mean share over its hours: Briosa 0.5 from one hour,
        // Croissant (0.5 + 0.25) / 2 = 0.375. Espresso averages 0.25 and is left out of the top
        // two.
        var top = await repository.GetTopPopularProductsAsync(1, 100, 2);
        Assert.Equal([(3m, 0.375), (4m, 0.5)], top.Select(p => (p.ProductId, p.PopularityScore)).OrderBy(p => p.ProductId));
    }

    [Fact]
    public async Task PairsShareTheMainProductsCoPurchasesWithoutTheExcludedReceipts()
    {
        using var ctx = Context();
        var service = new FrequentlyBoughtTogetherService(new FrequentlyBoughtTogetherRepository(ctx));
        await service.ComputeAndSaveFrequentlyBoughtTogetherAsync();

        // Espresso is bought twice with the Croissant and once with water: 2/3 and 1/3; receipt 6 (tip_bon 5) pairs nothing
        Assert.Equal(Pairs, PairRows(ctx));

        var top = await service.GetTopFrequentlyBoughtTogetherAsync(1, 3, 1, 100, 1);
        // With a limit of 1, only Croissant's strongest partner comes back: Espresso, at 2/4.
        Assert.Equal((1m, 0.5), (Assert.Single(top).RelatedProductId, top[0].Score));
        var repository = new FrequentlyBoughtTogetherRepository(ctx);
        var forList = await repository.GetFrequentlyBoughtTogetherForProductListAsync([(1, 1m), (1, 2m)], 1, 100);
        // For a list of products, the rows come highest score first across all of them, so
        // Cappuccino's 1 precedes Espresso's 0.667 and 0.333.
        Assert.Equal(["2>3:1", "1>3:0.667", "1>5:0.333"], forList.Select(p => $"{p.MainProductId}>{p.RelatedProductId}:{F(p.Score)}"));
        // Every receipt is in gest 100, so gest 200 has no pairs, even for Espresso, which it
        // holds.
        Assert.Empty(await repository.GetFrequentlyBoughtTogetherForProductListAsync([(1, 1m)], 1, 200));
        // All ten pairs of Pairs belong to gest 100.
        Assert.Equal(10, (await repository.GetFrequentlyBoughtTogetherByGestAsync(1, 100)).Count);
    }

    [Fact]
    public async Task SemanticSimilarityKeepsEachProductsFiveClosestInItsGest()
    {
        using var ctx = Context();
        var service = new SemanticSimilarityService(new SemanticSimilarityRepository(ctx));
        await service.ComputeAndSaveSemanticSimilaritiesAsync();

        // per gest and main product, the five others whose names embed closest (gest 100 holds seven, gest 200 two)
        var embedder = new LocalEmbedder();
        // Each gest's products as inserted into produse_gestiuni. The expected rows embed their
        // names with the same LocalEmbedder and keep, for each main product, the five others with
        // the highest Similarity.
        var gests = new Dictionary<decimal, decimal[]> { [100] = [1, 2, 3, 4, 5, 7, 8], [200] = [1, 5] };
        var expected = gests.SelectMany(g => g.Value.SelectMany(main => g.Value.Where(o => o != main)
                .Select(o => (g.Key, main, o, score: (double)embedder.Embed(Names[main]).Similarity(embedder.Embed(Names[o]))))
                .OrderByDescending(x => x.score).Take(5)))
            .OrderBy(x => x.Key).ThenBy(x => x.main).ThenBy(x => x.o).ToList();
        var saved = ctx.SemanticSimilarities.AsNoTracking().AsEnumerable().OrderBy(s => s.GestId).ThenBy(s => s.MainId).ThenBy(s => s.SimilarId).ToList();
        // Saved ids must match exactly, and scores must agree to five decimals.
        Assert.Equal(expected.Select(x => (x.Key, x.main, x.o)), saved.Select(s => (s.GestId, s.MainId, s.SimilarId)));
        Assert.All(expected.Zip(saved), p => Assert.Equal(p.First.score, p.Second.Score, 5));
        // The single top ids read back are Cappuccino for Espresso and the Briosa for the
        // Croissant, as the embedding scores rank them.
        Assert.Equal([2m], await service.GetTopSimilarProductIdsAsync(1, 1, 1));
        Assert.Equal([4m], await service.GetTopSimilarProductIdsAsync(1, 3, 1));

        var repository = new SemanticSimilarityRepository(ctx);
        var forList = await repository.GetSimilaritiesForProductListAsync([(1, 1m), (1, 5m)], 1, 200);
        // In gest 200, each of its two products has only the other as a neighbour.
        Assert.Equal([(1m, 5m), (5m, 1m)], forList.OrderBy(g => g.Key.Item2).Select(g => (g.Key.Item2, Assert.Single(g.Value).SimilarId)));
        // Five neighbours each for Espresso and Cappuccino make 10 rows.
        Assert.Equal(10, (await repository.GetTopSimilarProductsForListAsync([(1, 1m), (1, 2m)], 1, 100, 5)).Count);
        // 7 products × 5 neighbours = 35 rows for gest 100.
        Assert.Equal(35, (await repository.GetSimilaritiesByGestAsync(1, 100)).Count);
    }

    [Fact]
    public async Task SingleProductSimilarityReadsItsDescriptionRecipeAndTheGestsInvoicedProducts()
    {
        using var ctx = Context();
        // Nothing is saved here; the call returns Cappuccino's ranked candidates in gest 100,
        // limited to 10.
        var result = await new SemanticSimilarityService(new SemanticSimilarityRepository(ctx)).ComputeSemanticSimilaritiesForSingleProductAsync(2, 1, 100, 10);

        // Cappuccino: its text is name, description and recipe components; the candidates are the gest's products
        // and those invoiced to the gest's clients (Ceai de menta), ranked by similarity
        var embedder = new LocalEmbedder();
        // Name, description and the recipe components joined with ", " form the main product's
        // text, spelled out here to build the expected scores.
        var main = embedder.Embed("Cappuccino Cafea cu lapte spumat Cafea boabe, Lapte");
        // Seven candidates, fewer than the limit, so all of them come back: the six other products
        // of gest 100 plus Ceai de menta (6) from client 7's invoice.
        var expected = new decimal[] { 1, 3, 4, 5, 6, 7, 8 }.Select(id => (id, score: (double)main.Similarity(embedder.Embed(Names[id])))).OrderByDescending(x => x.score).ToList();
        Assert.Equal(expected.Select(x => x.id), result.Select(r => r.SimilarId));
        Assert.All(expected.Zip(result), p => Assert.Equal(p.First.score, p.Second.Score, 5));
        // Every result carries the requested gest and main product keys.
        Assert.All(result, r => Assert.Equal((1, 100m, 1, 2m), (r.GestPunctLucru, r.GestId, r.MainPunctLucru, r.MainId)));
        // An id with no nomen3 row (99) gives an empty list.
        Assert.Empty(await new SemanticSimilarityService(new SemanticSimilarityRepository(ctx)).ComputeSemanticSimilaritiesForSingleProductAsync(99, 1, 100));
    }

    [Fact]
    public async Task NutritionalSimilarityComparesTheNutrientsOfTheGestsProducts()
    {
        using var ctx = Context();
        var service = new NutritionalSimilarityService(new NutritionalSimilarityRepository(ctx));
        // Compute returns the rows and Save writes them, so both are called in order. Croissant
        // (300, 6, 16) against Briosa (320, 5, 16) has relative differences of 20/320, 1/6 and 0,
        // averaging 0.0764, so the score is 0.924. Espresso against Cappuccino has 75/80 on energy
        // and 1 on each nutrient only Cappuccino has: 1 − 2.9375/3 ≈ 0.021.
        await service.SaveNutritionalSimilaritiesAsync(await service.ComputeTopNutritionalSimilaritiesAsync());

        // products without nutrient rows (water, juice, tea) are left out; a nutrient only one product has counts as all different
        Assert.Equal(Nutrients, NutrientRows(ctx));
        // Four products with nutrient rows, each compared with the other three, give 12 rows.
        Assert.Equal(12, (await service.GetNutritionalSimilaritiesAsync()).Count);
        // The Croissant's top two, highest first.
        var top = await service.GetTopNutritionalSimilaritiesAsync(1, 3, 1, 100, 2);
        Assert.Equal(["3>4:0.924", "3>2:0.394"], top.Select(p => $"{p.MainId}>{p.SimilarId}:{F(p.Score)}"));
    }

    /// <summary>
    /// Both helpers run on the context's own connection, so they show the session a query lands on:
    /// the current user (the role's name while it is set) and the server process id.
    /// </summary>
    static string UserName(AppDbContext ctx) => ctx.Database.SqlQueryRaw<string>("SELECT USER_NAME() AS Value").AsEnumerable().Single();
    static int Spid(AppDbContext ctx) => ctx.Database.SqlQueryRaw<int>("SELECT @@SPID AS Value").AsEnumerable().Single();

    [Fact]
    public async Task AppRoleIsSetOnEachOpenAndUnsetBeforeTheConnectionGoesBackToThePool()
    {
        using (var ctx = Context("pelrerex_ai", "Parola123"))
        {
            // Two opens and closes on the same context. The second open takes the pooled session
            // back, which only works if the first close unset the role.
            for (int i = 0; i < 2; i++)
            {
                // the pooled session is reset at its next use, which SQL Server refuses while a role is still set
                await ctx.Database.OpenConnectionAsync();
                Assert.Equal("pelrerex_ai", UserName(ctx));
                await ctx.Database.CloseConnectionAsync();
            }
            // Under the role, the repository still reads all 12 receipt lines, tip_bon 5 included.
            Assert.Equal(12, (await new PopularityRepository(ctx).GetProductSalesWithTimeAsync()).Count);
        }
        // a name without a password, or no settings, sets no role
        using (var ctx = Context("pelrerex_ai", ""))
            Assert.Equal("dbo", UserName(ctx));
        // UseAppRole given a null IConfiguration.
        using (var ctx = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlServer(ConnectionString()).UseAppRole((IConfiguration)null).Options))
            Assert.Equal("dbo", UserName(ctx));
    }

    [Fact]
    public async Task AKilledSessionIsReopenedOnceToSetTheRoleAndDroppedWhenUnsettingIt()
    {
        using var ctx = Context("pelrerex_ai", "Parola123");
        await ctx.Database.OpenConnectionAsync();
        // Records the session id and closes, so the connection goes back to the pool; the next
        // line kills that session on the server.
        int spid = Spid(ctx);
        await ctx.Database.CloseConnectionAsync();
        _standIn.Exec($"KILL {spid}");

        // the pooled session answers sp_setapprole with 596: the pool is cleared and the role set on a new session
        await ctx.Database.OpenConnectionAsync();
        // A different spid shows the dead pooled session was discarded and the role was set on a
        // new session.
        Assert.NotEqual(spid, Spid(ctx));
        Assert.Equal("pelrerex_ai", UserName(ctx));

        // killed while open, sp_unsetapprole answers 596 and the close goes on
        spid = Spid(ctx);
        _standIn.Exec($"KILL {spid}");
        await ctx.Database.CloseConnectionAsync();
        // The next query opens another session with the role set again, so the failed unset does
        // not carry over.
        Assert.NotEqual(spid, Spid(ctx));
        Assert.Equal("pelrerex_ai", UserName(ctx));
    }
}
