/*
 * Checks the static Sql helpers against the shared SQL Server fixture. It covers row counts from
 * non-queries, bound parameters, column types read back through a DataTable, and scalar
 * conversion, including when no row matches. It also runs a stored procedure with an output
 * parameter and checks the error number from a procedure that does not exist. Each test clears or
 * seeds its own rows through StandIn.Exec first, so a rerun against the shared database starts
 * from the same state.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace PelreRex.Tests;

/// <summary>Sql's helpers against the stand-in, on the xecutive objects of 006_PelreRex/sql.</summary>
[Collection("PelreRex")]
public class SqlTests(StandIn standIn)
{
    [Fact]
    public void QueryScalarAndNonQueryTakeParametersAndKeepTheColumnTypes()
    {
        // Removes rows left by an earlier run, so the insert count and the single-row lookup below
        // see only this run's two companies.
        standIn.Exec("DELETE FROM xecutive.dbo.societati WHERE denumire LIKE 'sql_test%'");
        int inserted = Sql.ExecuteNonQuery("INSERT INTO xecutive.dbo.societati (denumire, versiune) VALUES (@a, 3), (@b, 3)",
            [new SqlParameter("@a", "sql_test_a"), new SqlParameter("@b", "sql_test_b")]);
        Assert.Equal(2, inserted);
        // Both rows just inserted match the LIKE pattern, so the update reports 2 rows; the
        // updating column is then read back as a bool.
        Assert.Equal(2, Sql.ExecuteNonQuery("UPDATE xecutive.dbo.societati SET updating = 1 WHERE denumire LIKE @p", [new SqlParameter("@p", "sql_test%")]));

        var dt = Sql.ExecuteQuery("SELECT id, denumire, db_guid, updating, versiune FROM xecutive.dbo.societati WHERE denumire = @d", [new SqlParameter("@d", "sql_test_b")]);
        var row = Assert.Single(dt.AsEnumerable());
        Assert.Equal("sql_test_b", row.Field<string>("denumire"));
        Assert.True(row.Field<bool>("updating"));
        Assert.Equal(3, row.Field<int>("versiune"));
        Assert.NotEqual(Guid.Empty, row.Field<Guid>("db_guid"));

        // No company has this name, so the scalar comes back as null for int? instead of throwing.
        Assert.Null(Sql.ExecuteScalar<int?>("SELECT versiune FROM xecutive.dbo.societati WHERE denumire = @d", [new SqlParameter("@d", "nu exista")]));
        Assert.Equal(row.Field<int>("id"), Sql.ExecuteScalar<int>("SELECT id FROM xecutive.dbo.societati WHERE denumire = @d", [new SqlParameter("@d", "sql_test_b")]));
        // SCOPE_IDENTITY returns a numeric value, which is why the new id is read as decimal and
        // then bound as the @id parameter.
        decimal id = Sql.ExecuteScalar<decimal>("INSERT INTO xecutive.dbo.mesaje (tip, destinatar) VALUES ('WAP', @nr);\nSELECT id = SCOPE_IDENTITY();", [new SqlParameter("@nr", "0700000000")]);
        Assert.Equal("0700000000", Sql.ExecuteScalar<string>("SELECT destinatar FROM xecutive.dbo.mesaje WHERE id = @id", [new SqlParameter("@id", id)]));
    }

    [Fact]
    public void StoredProcedureFillsItsOutputParameterAndReturnsRows()
    {
        // Empties the task table and adds exactly one task, for the company sql_colectare, so the
        // procedure returns a single row.
        standIn.Exec(@"DELETE FROM xecutive.dbo.tasks_colectare_nc
IF NOT EXISTS (SELECT 1 FROM xecutive.dbo.societati WHERE denumire = 'sql_colectare') INSERT INTO xecutive.dbo.societati (denumire) VALUES ('sql_colectare')
INSERT INTO xecutive.dbo.tasks_colectare_nc (id_soc, data_start) SELECT id, GETDATE() FROM xecutive.dbo.societati WHERE denumire = 'sql_colectare'");
        // as TaskColectareNoteContabile calls it
        SqlParameter[] parameters = [new("@mesaj", SqlDbType.VarChar, -1, ParameterDirection.Output, false, 0, 0, null, DataRowVersion.Default, "")];
        var dt = Sql.ExecuteQuery("[xecutive].[dbo].[Tasks_colectare_nc_get]", parameters, CommandType.StoredProcedure);
        // The output parameter holds empty text after the call, and the procedure's rows still
        // reach the DataTable.
        Assert.Equal("", parameters[0].Value);
        Assert.Equal("sql_colectare", Assert.Single(dt.AsEnumerable()).Field<string>("den_societate"));
    }

    [Fact]
    public void UnknownProcedureRaisesItsSqlServerErrorNumber()
    {
        // 2812 is SQL Server's error number for a stored procedure it cannot find, and the
        // SqlException reaches the caller carrying that number.
        var ex = Assert.Throws<SqlException>(() => Sql.ExecuteNonQuery("[xecutive].dbo.Tasks_NuExista", null, CommandType.StoredProcedure));
        Assert.Equal(2812, ex.Number);
    }
}
