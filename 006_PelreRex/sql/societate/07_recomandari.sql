-- Product recommendations (REC, TaskRecomandariProduse with 004 Nexus.AI.Recommendations): the sales,
-- catalogue, recipe, client and nutrition objects the jobs read in a company database, and the ai tables they
-- fill. Run in the company database; re-running is harmless.
IF SCHEMA_ID('ai') IS NULL EXEC('CREATE SCHEMA ai')
GO
IF SCHEMA_ID('kiosk') IS NULL EXEC('CREATE SCHEMA kiosk')
GO

-- products: nomen3 (00_societate.sql, run before this)
CREATE OR ALTER VIEW dbo.produse AS
SELECT pct_lcr, id, denumire FROM dbo.nomen3
GO

-- the products each gest (stock location) holds
IF OBJECT_ID('dbo.produse_gestiuni') IS NULL
CREATE TABLE dbo.produse_gestiuni (
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    pl_gest SMALLINT NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    PRIMARY KEY (pl_pr, id_pr, pl_gest, id_gest)
)
GO

-- sales receipts and their lines (one line per product sold)
IF OBJECT_ID('dbo.bonuri_vanzare') IS NULL
CREATE TABLE dbo.bonuri_vanzare (
    pct_lcr SMALLINT NOT NULL,
    id NUMERIC(18,0) NOT NULL,
    tip_bon SMALLINT NOT NULL DEFAULT 0,
    id_gest NUMERIC(18,0) NOT NULL,
    data_ora_emitere DATETIME NOT NULL,
    PRIMARY KEY (pct_lcr, id)
)
GO
IF OBJECT_ID('dbo.linii_bonuri') IS NULL
CREATE TABLE dbo.linii_bonuri (
    pct_lcr SMALLINT NOT NULL,
    id_bon NUMERIC(18,0) NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL
)
GO

-- recipes: the header names the product and gest, the lines its components
IF OBJECT_ID('dbo.catret') IS NULL
CREATE TABLE dbo.catret (
    pct_lcr SMALLINT NOT NULL,
    id NUMERIC(18,0) NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    PRIMARY KEY (pct_lcr, id)
)
GO
IF OBJECT_ID('dbo.catretlin') IS NULL
CREATE TABLE dbo.catretlin (
    pct_lcr SMALLINT NOT NULL,
    id_catret NUMERIC(18,0) NOT NULL,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL
)
GO

-- clients (with the gest that serves them) and the products on their invoices
IF OBJECT_ID('dbo.clienti') IS NULL
CREATE TABLE dbo.clienti (
    pct_lcr SMALLINT NOT NULL,
    id NUMERIC(18,0) NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    PRIMARY KEY (pct_lcr, id)
)
GO
CREATE OR ALTER VIEW dbo.clienti_view AS
SELECT pct_lcr, id, id_gest FROM dbo.clienti
GO
IF OBJECT_ID('dbo.lin_fact_clienti') IS NULL
CREATE TABLE dbo.lin_fact_clienti (
    pl_cli SMALLINT NOT NULL,
    id_cli NUMERIC(18,0) NOT NULL,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL
)
GO
CREATE OR ALTER VIEW dbo.lin_fact_clienti_view AS
SELECT pl_cli, id_cli, pl_pr, id_pr FROM dbo.lin_fact_clienti
GO

-- nutrients, and the quantity of each in a product
IF OBJECT_ID('kiosk.nutri_info') IS NULL
CREATE TABLE kiosk.nutri_info (
    id NUMERIC(18,0) NOT NULL PRIMARY KEY,
    denumire NVARCHAR(100) NOT NULL
)
GO
IF OBJECT_ID('kiosk.metrici_nutri_info_produs') IS NULL
CREATE TABLE kiosk.metrici_nutri_info_produs (
    pl_nomen3 SMALLINT NOT NULL,
    id_nomen3 NUMERIC(18,0) NOT NULL,
    id_nutri NUMERIC(18,0) NOT NULL,
    cantitate NUMERIC(18,3) NOT NULL,
    PRIMARY KEY (pl_nomen3, id_nomen3, id_nutri)
)
GO

-- what the jobs compute (each emptied and refilled at every run): a product's share of a gest's sales in each hour
-- of the day, the products bought with it, and the products most like it by text and by nutrients
IF OBJECT_ID('ai.product_hourly_popularity') IS NULL
CREATE TABLE ai.product_hourly_popularity (
    pl_gest SMALLINT NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    hour_interval INT NOT NULL,
    sales_count INT NOT NULL,
    popularity_score FLOAT NOT NULL,
    PRIMARY KEY (pl_gest, id_gest, pl_pr, id_pr, hour_interval)
)
GO
IF OBJECT_ID('ai.frequently_bought_together') IS NULL
CREATE TABLE ai.frequently_bought_together (
    pl_gest SMALLINT NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    pl_sim SMALLINT NOT NULL,
    id_sim NUMERIC(18,0) NOT NULL,
    score FLOAT NOT NULL,
    PRIMARY KEY (pl_gest, id_gest, pl_pr, id_pr, pl_sim, id_sim)
)
GO
IF OBJECT_ID('ai.semantic_similarity') IS NULL
CREATE TABLE ai.semantic_similarity (
    pl_gest SMALLINT NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    pl_sim SMALLINT NOT NULL,
    id_sim NUMERIC(18,0) NOT NULL,
    score FLOAT NOT NULL,
    PRIMARY KEY (pl_gest, id_gest, pl_pr, id_pr, pl_sim, id_sim)
)
GO
IF OBJECT_ID('ai.nutritional_similarity') IS NULL
CREATE TABLE ai.nutritional_similarity (
    pl_gest SMALLINT NOT NULL,
    id_gest NUMERIC(18,0) NOT NULL,
    pl_pr SMALLINT NOT NULL,
    id_pr NUMERIC(18,0) NOT NULL,
    pl_sim SMALLINT NOT NULL,
    id_sim NUMERIC(18,0) NOT NULL,
    score FLOAT NOT NULL,
    PRIMARY KEY (pl_gest, id_gest, pl_pr, id_pr, pl_sim, id_sim)
)
GO
