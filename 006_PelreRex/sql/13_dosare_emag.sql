-- e-Factura and e-Transport (DOS, TRA, DEF, DET) and the online shops (EMG): the xecutive objects. The
-- accounting files are xecutive.dbo.dosare_contabile (00_xecutive.sql); each company's own objects are in
-- societate/13_dosare_emag.sql, run in the company's database.
USE xecutive
GO

-- the users' tokens for the tax authority's services, encrypted with EncryptByPassPhrase under the passphrase
-- the workers use; a token's date starts its 90 days (renewed in the last 7)
IF OBJECT_ID('dbo.utilizatori') IS NULL
CREATE TABLE dbo.utilizatori (
    id INT IDENTITY(1,1) PRIMARY KEY,
    nume NVARCHAR(100) NOT NULL,
    spv_token_efact VARBINARY(MAX) NULL,
    spv_token_refresh_efact VARBINARY(MAX) NULL,
    spv_token_date_efact DATETIME NULL,
    spv_token_etransp VARBINARY(MAX) NULL,
    spv_token_refresh_etransp VARBINARY(MAX) NULL,
    spv_token_date_etransp DATETIME NULL
)
GO
