-- e-Factura and e-Transport (DOS, TRA, DEF, DET) and the online shops (EMG): the objects of a company's
-- database. Run in that database (USE <company> first); the company is the row of xecutive.dbo.societati
-- whose denumire is the database's name.

-- the company's accounting file: its row of xecutive.dbo.dosare_contabile
DECLARE @sql NVARCHAR(MAX) = N'CREATE OR ALTER VIEW dbo.dosar_contabil AS SELECT * FROM xecutive.dbo.dosare_contabile WHERE db_guid = '
    + N'(SELECT s.db_guid FROM xecutive.dbo.societati s WHERE UPPER(TRIM(s.denumire)) = UPPER(N''' + REPLACE(DB_NAME(), '''', '''''') + N'''))'
EXEC (@sql)
GO

-- what is to be sent: tip_spv F (e-Factura: a document of tip_tabel cli, fur, bonfisc_facturi or factimob, or
-- tip 'MESAJ CUMPARATOR TRANSMIS', the buyer's message detalii on the upload param1) or T (e-Transport: tip
-- Notificare, Corectie, Stergere, Mesaj confirmare, Mesaj confirmare partiala or Mesaj infirmare, detalii
-- '<observations>, Referinta: …' for the last three), sent from data_trim_auto; the upload index, the UIT
-- and whether its state is known come back, or the error
IF OBJECT_ID('dbo.dosar_contabil_solicitari') IS NULL
CREATE TABLE dbo.dosar_contabil_solicitari (
    id INT IDENTITY(1,1) PRIMARY KEY,
    tip_spv CHAR(1) NOT NULL,
    tip NVARCHAR(50) NOT NULL,
    tip_tabel NVARCHAR(30) NOT NULL DEFAULT '',
    anluna INT NOT NULL DEFAULT 0,
    pl_tabel INT NOT NULL DEFAULT 0,
    id_tabel NUMERIC(18,0) NOT NULL DEFAULT 0,
    detalii NVARCHAR(MAX) NOT NULL DEFAULT '',
    param1 NVARCHAR(100) NOT NULL DEFAULT '',
    post_avarie BIT NOT NULL DEFAULT 0,
    data_trim_auto DATETIME NOT NULL DEFAULT GETDATE(),
    id_solicitare NVARCHAR(50) NULL,
    cod_uit NVARCHAR(50) NOT NULL DEFAULT '',
    procesat BIT NOT NULL DEFAULT 0,
    erori NVARCHAR(MAX) NOT NULL DEFAULT '',
    data_trimitere DATETIME NULL
)
GO
CREATE OR ALTER VIEW dbo.dosar_contabil_solicitari_view AS
SELECT id, tip_spv, tip, tip AS tip_doc, tip_tabel, anluna, pl_tabel, id_tabel, detalii, param1, post_avarie, id_solicitare, cod_uit, procesat,
       erori, data_trim_auto AS data_trim_auto_efact, data_trim_auto AS data_trim_auto_etransp, data_trimitere
  FROM dbo.dosar_contabil_solicitari
GO

-- the messages of the tax authority (tip_spv F, T), each once by its id there; a state check is kept each time
IF OBJECT_ID('dbo.dosar_contabil_mesaje_anaf') IS NULL
CREATE TABLE dbo.dosar_contabil_mesaje_anaf (
    id INT IDENTITY(1,1) PRIMARY KEY,
    tip_spv CHAR(1) NOT NULL,
    id_anaf NVARCHAR(50) NOT NULL,
    tip NVARCHAR(100) NOT NULL DEFAULT '',
    detalii NVARCHAR(MAX) NOT NULL DEFAULT '',
    data_creare NVARCHAR(20) NOT NULL DEFAULT '',
    id_solicitare NVARCHAR(50) NOT NULL DEFAULT '',
    cif NVARCHAR(20) NOT NULL DEFAULT '',
    cif_tva BIT NOT NULL DEFAULT 0,
    fisier VARBINARY(MAX) NULL,
    semnatura VARBINARY(MAX) NULL,
    erori NVARCHAR(MAX) NOT NULL DEFAULT '',
    utilizator NVARCHAR(100) NOT NULL DEFAULT '',
    data DATETIME NOT NULL DEFAULT GETDATE()
)
GO

-- the e-invoice of a document (UBL), under the file's CIF
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_generez_efactura @id_solicitare INT, @tip_tabel NVARCHAR(30), @anluna INT, @pl_doc INT,
    @id_doc NUMERIC(18,0), @trim_auto BIT = 0
AS
BEGIN
    SELECT N'<?xml version="1.0" encoding="UTF-8"?><Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" '
         + N'xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">'
         + N'<cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:efactura.mfinante.ro:CIUS-RO:1.0.1</cbc:CustomizationID>'
         + N'<cbc:ID>' + @tip_tabel + N'-' + CAST(@anluna AS NVARCHAR(10)) + N'-' + CAST(@pl_doc AS NVARCHAR(10)) + N'-' + CAST(@id_doc AS NVARCHAR(20)) + N'</cbc:ID>'
         + N'<cbc:IssueDate>' + CONVERT(NVARCHAR(10), GETDATE(), 23) + N'</cbc:IssueDate><cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>'
         + N'<cbc:DocumentCurrencyCode>RON</cbc:DocumentCurrencyCode><cac:AccountingSupplierParty><cac:Party><cac:PartyTaxScheme><cbc:CompanyID>RO'
         + d.cif + N'</cbc:CompanyID></cac:PartyTaxScheme></cac:Party></cac:AccountingSupplierParty></Invoice>' AS xmldoc,
           d.cif AS cod_fisc
      FROM dbo.dosar_contabil d
END
GO

-- the buyer's message on an invoice received (standard RASP)
CREATE OR ALTER PROCEDURE dbo.EDI_ExportMesajFactura_ANAF @id_solicitare NVARCHAR(50), @mesaj NVARCHAR(MAX)
AS
BEGIN
    SELECT N'<?xml version="1.0" encoding="UTF-8"?><header xmlns="mfp:anaf:dgti:efactura:mesajRaspunsCumparator:v1" index_incarcare="'
         + @id_solicitare + N'" mesaj="' + REPLACE(REPLACE(REPLACE(@mesaj, N'&', N'&amp;'), N'<', N'&lt;'), N'"', N'&quot;') + N'"/>'
END
GO

CREATE OR ALTER PROCEDURE dbo.dosar_contabil_actualizez_solicitare_efact @id INT, @id_solicitare NVARCHAR(50) = NULL, @erori NVARCHAR(MAX) = NULL
AS
BEGIN
    UPDATE dbo.dosar_contabil_solicitari
       SET id_solicitare = ISNULL(@id_solicitare, id_solicitare), erori = ISNULL(@erori, N''), data_trimitere = GETDATE()
     WHERE id = @id
END
GO

-- an upload (index and UIT: its state is to be asked), or an error
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_actualizez_solicitare_etransp @id INT, @id_solicitare NVARCHAR(50) = NULL, @tip NVARCHAR(50) = NULL,
    @UIT NVARCHAR(50) = NULL, @erori NVARCHAR(MAX) = NULL
AS
BEGIN
    UPDATE dbo.dosar_contabil_solicitari
       SET id_solicitare = ISNULL(@id_solicitare, id_solicitare), cod_uit = ISNULL(@UIT, cod_uit),
           procesat = IIF(@id_solicitare IS NULL, procesat, 0), erori = ISNULL(@erori, N''), data_trimitere = GETDATE()
     WHERE id = @id
END
GO

-- the messages of a list (JSON, "mesaje") not yet kept, tip_spv F or T
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_mesaje_nedescarcate @json_mesaje NVARCHAR(MAX), @tip_spv CHAR(1)
AS
BEGIN
    CREATE TABLE #mesaje (id NVARCHAR(50), detalii NVARCHAR(MAX), data_creare NVARCHAR(20), id_solicitare NVARCHAR(50), tip NVARCHAR(100), cif NVARCHAR(20))
    DECLARE @i INT = 0
    DECLARE @p NVARCHAR(50) = N'$.mesaje[0].'
    WHILE JSON_VALUE(@json_mesaje, @p + N'id') IS NOT NULL
    BEGIN
        INSERT INTO #mesaje (id, detalii, data_creare, id_solicitare, tip, cif)
        VALUES (JSON_VALUE(@json_mesaje, @p + N'id'), JSON_VALUE(@json_mesaje, @p + N'detalii'), JSON_VALUE(@json_mesaje, @p + N'data_creare'),
                JSON_VALUE(@json_mesaje, @p + N'id_solicitare'), JSON_VALUE(@json_mesaje, @p + N'tip'), JSON_VALUE(@json_mesaje, @p + N'cif'))
        SET @i = @i + 1
        SET @p = N'$.mesaje[' + CAST(@i AS NVARCHAR(10)) + N'].'
    END
    SELECT m.id, m.detalii, m.data_creare, m.id_solicitare, m.tip, m.cif
      FROM #mesaje m
     WHERE NOT EXISTS (SELECT 1 FROM dbo.dosar_contabil_mesaje_anaf a WHERE a.tip_spv = @tip_spv AND a.id_anaf = m.id)
    DROP TABLE #mesaje
END
GO
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_aduc_mesaje_nedescarcate @json_mesaje NVARCHAR(MAX), @cif NVARCHAR(20)
AS EXEC dbo.dosar_contabil_mesaje_nedescarcate @json_mesaje, 'F'
GO
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_aduc_mesaje_nedescarcate_etransp @json_mesaje NVARCHAR(MAX), @cif NVARCHAR(20)
AS EXEC dbo.dosar_contabil_mesaje_nedescarcate @json_mesaje, 'T'
GO

-- a downloaded e-Factura message (the document and its signature) kept once; gives the folder that keeps it too
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_salvare_mesaj_anaf_in_arhiva_efact @id_anaf NVARCHAR(50), @detalii NVARCHAR(MAX), @data_creare NVARCHAR(20),
    @id_solicitare NVARCHAR(50), @tip NVARCHAR(100), @cif NVARCHAR(20), @cif_tva BIT, @pdfByte VARBINARY(MAX), @pdfByteSemnatura VARBINARY(MAX), @user NVARCHAR(100)
AS
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.dosar_contabil_mesaje_anaf WHERE tip_spv = 'F' AND id_anaf = @id_anaf)
        INSERT INTO dbo.dosar_contabil_mesaje_anaf (tip_spv, id_anaf, tip, detalii, data_creare, id_solicitare, cif, cif_tva, fisier, semnatura, utilizator)
        VALUES ('F', @id_anaf, @tip, @detalii, @data_creare, @id_solicitare, @cif, @cif_tva, @pdfByte, @pdfByteSemnatura, @user)
    SELECT N'' AS storage_tip, N'' AS storage_user, N'' AS storage_pass, storage FROM dbo.dosar_contabil
END
GO

-- an e-Transport message kept once, or the reply to a state check (tip VERIFICARE STARE), which settles the
-- request of that upload: ok, or the error; 'in prelucrare' is asked again
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_salvare_mesaj_anaf_in_arhiva_etransp @id_anaf NVARCHAR(50), @detalii NVARCHAR(MAX), @data_creare NVARCHAR(20),
    @id_solicitare NVARCHAR(50), @tip NVARCHAR(100), @cif NVARCHAR(20) = N'', @cif_tva BIT = 0, @pdfByte VARBINARY(MAX) = NULL,
    @pdfByteSemnatura VARBINARY(MAX) = NULL, @user NVARCHAR(100), @erori NVARCHAR(MAX) = N''
AS
BEGIN
    IF @tip = N'VERIFICARE STARE' OR NOT EXISTS (SELECT 1 FROM dbo.dosar_contabil_mesaje_anaf WHERE tip_spv = 'T' AND id_anaf = @id_anaf)
        INSERT INTO dbo.dosar_contabil_mesaje_anaf (tip_spv, id_anaf, tip, detalii, data_creare, id_solicitare, cif, cif_tva, fisier, semnatura, erori, utilizator)
        VALUES ('T', @id_anaf, @tip, @detalii, @data_creare, @id_solicitare, @cif, @cif_tva, @pdfByte, @pdfByteSemnatura, @erori, @user)
    IF @tip = N'VERIFICARE STARE'
        UPDATE dbo.dosar_contabil_solicitari
           SET procesat = IIF(@detalii = N'in prelucrare', 0, 1), erori = IIF(@detalii IN (N'ok', N'in prelucrare'), N'', @detalii)
         WHERE tip_spv = 'T' AND id_solicitare = @id_solicitare
END
GO

-- the e-Transport declaration of a document (tip_tabel): a notification (a correction once the document has a
-- UIT), its deletion or its confirmation (tipConfirmare 10, 20 partial, 30 rejected), under the file's CIF;
-- without a UIT, a confirmation gives the message in erori, a deletion in its one column (the worker sends what it holds)
CREATE OR ALTER PROCEDURE dbo.dosar_contabil_etransport_xml @tip_tabel NVARCHAR(30), @declaratie NVARCHAR(20), @anluna INT, @pl_doc INT,
    @id_doc NUMERIC(18,0), @post_avarie BIT = 0, @tipConfirmare INT = NULL, @observatii NVARCHAR(MAX) = NULL
AS
BEGIN
    DECLARE @cif NVARCHAR(20), @uit NVARCHAR(50)
    DECLARE @ref NVARCHAR(100) = @tip_tabel + N'/' + CAST(@anluna AS NVARCHAR(10)) + N'/' + CAST(@pl_doc AS NVARCHAR(10)) + N'/' + CAST(@id_doc AS NVARCHAR(20))
    SELECT @cif = cif FROM dbo.dosar_contabil
    SELECT TOP 1 @uit = cod_uit FROM dbo.dosar_contabil_solicitari
     WHERE tip_spv = 'T' AND tip IN (N'Notificare', N'Corectie') AND tip_tabel = @tip_tabel AND anluna = @anluna AND pl_tabel = @pl_doc
       AND id_tabel = @id_doc AND cod_uit <> N''
     ORDER BY id DESC
    DECLARE @xml NVARCHAR(MAX) = N'<?xml version="1.0" encoding="UTF-8"?><eTransport xmlns="mfp:anaf:dgti:eTransport:declarare:v2" codDeclarant="'
        + @cif + N'" refDeclarant="' + @ref + N'">'
        + CASE @declaratie
            WHEN N'notificare' THEN N'<notificare codTipOperatiune="' + IIF(@tip_tabel IN (N'fur', N'comenzifurnizori'), N'10', N'30') + N'"'
                + IIF(@post_avarie = 1, N' declPostAvarie="D"', N'') + N'>' + IIF(@uit IS NULL, N'', N'<corectie uit="' + @uit + N'"/>') + N'</notificare>'
            WHEN N'stergere' THEN N'<stergere uit="' + ISNULL(@uit, N'') + N'"/>'
            ELSE N'<confirmare uit="' + ISNULL(@uit, N'') + N'" tipConfirmare="' + CAST(@tipConfirmare AS NVARCHAR(10)) + N'" observatii="'
                + REPLACE(REPLACE(REPLACE(ISNULL(@observatii, N''), N'&', N'&amp;'), N'<', N'&lt;'), N'"', N'&quot;') + N'"/>'
          END + N'</eTransport>'
    IF @declaratie = N'stergere'
        SELECT IIF(@uit IS NULL, N'Documentul ' + @ref + N' nu are UIT', @xml) AS xmldoc
    ELSE
        SELECT IIF(@declaratie = N'confirmare' AND @uit IS NULL, N'Documentul ' + @ref + N' nu are UIT', N'') AS erori, @xml AS xmldoc, @cif AS cif
END
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportFacturaEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'cli', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportAvmarfaEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'avmarfa', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportAvmarfaTertiEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'avmarfaterti', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportNTCEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'ntc', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportNTGEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'ntg', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportComandaFurnizorEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'comenzifurnizori', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportFacturaFurnizorEtransportNotifXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @post_avarie BIT = 0
AS EXEC dbo.dosar_contabil_etransport_xml N'fur', N'notificare', @anluna, @pl_doc, @id_doc, @post_avarie
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportFacturaEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'cli', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportAvmarfaEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'avmarfa', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportAvmarfaTertiEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'avmarfaterti', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportNTCEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'ntc', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportNTGEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'ntg', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportComandaFurnizorEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'comenzifurnizori', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportFacturaFurnizorEtransportStergXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0)
AS EXEC dbo.dosar_contabil_etransport_xml N'fur', N'stergere', @anluna, @pl_doc, @id_doc
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportFacturaEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'cli', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportAvmarfaEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'avmarfa', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportAvmarfaTertiEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'avmarfaterti', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportNTCEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'ntc', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportNTGEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'ntg', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportComandaFurnizorEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'comenzifurnizori', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO
CREATE OR ALTER PROCEDURE dbo.EDI_ExportFacturaFurnizorEtransportConfirmXml_ANAF @anluna INT, @pl_doc INT, @id_doc NUMERIC(18,0), @tipConfirmare INT, @observatii NVARCHAR(MAX)
AS EXEC dbo.dosar_contabil_etransport_xml N'fur', N'confirmare', @anluna, @pl_doc, @id_doc, 0, @tipConfirmare, @observatii
GO

-- online shops (EMG): tip 1-5 (5: export only), ftp_tip 1 the Nexus FTP (url-ftp-nexus/<codact>/<id>), 2 none,
-- 3 the second export; the address ends in / when it is a folder
IF OBJECT_ID('dbo.bk_eMag') IS NULL
CREATE TABLE dbo.bk_eMag (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    denumire NVARCHAR(200) NOT NULL,
    tip TINYINT NOT NULL DEFAULT 1,
    ftp_tip TINYINT NOT NULL DEFAULT 0,
    ftp_adresa NVARCHAR(500) NOT NULL DEFAULT '',
    ftp_utilizator NVARCHAR(100) NOT NULL DEFAULT '',
    ftp_parola NVARCHAR(100) NOT NULL DEFAULT '',
    cod_client_emag NVARCHAR(50) NOT NULL DEFAULT '',
    valid BIT NOT NULL DEFAULT 1,
    anulat BIT NOT NULL DEFAULT 0,
    data_export_ok DATETIME NULL
)
GO
-- the order files read from a shop, each once; answered when its reply has been sent
IF OBJECT_ID('dbo.bk_eMag_comenzi') IS NULL
CREATE TABLE dbo.bk_eMag_comenzi (
    id NUMERIC(18,0) IDENTITY(1,1) PRIMARY KEY,
    id_emag NUMERIC(18,0) NOT NULL,
    fisier NVARCHAR(260) NOT NULL,
    continut NVARCHAR(MAX) NOT NULL,
    data DATETIME NOT NULL DEFAULT GETDATE(),
    data_raspuns DATETIME NULL
)
GO

CREATE OR ALTER PROCEDURE dbo.Tasks_EmagImport @idMagazin NUMERIC(18,0), @numeFisier NVARCHAR(260), @continutFisier NVARCHAR(MAX)
AS
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.bk_eMag_comenzi WHERE id_emag = @idMagazin AND fisier = @numeFisier)
        INSERT INTO dbo.bk_eMag_comenzi (id_emag, fisier, continut) VALUES (@idMagazin, @numeFisier, @continutFisier)
END
GO

-- the replies to the shop's orders not yet answered (nexus_r_<order file>), then nexus_transfer_emag_complet.xml
-- naming them, queued for upload (UPL) to the shop's FTP folder
CREATE OR ALTER PROCEDURE dbo.Tasks_EmagExport @server NVARCHAR(500), @ssl BIT, @user NVARCHAR(100), @parola NVARCHAR(100), @nexus BIT
AS
BEGIN
    DECLARE @id NUMERIC(18,0), @soc NVARCHAR(128) = DB_NAME()
    SELECT @id = id FROM dbo.bk_eMag
     WHERE valid = 1 AND anulat = 0 AND IIF(@nexus = 1, IIF(@server LIKE N'%/' + CAST(id AS NVARCHAR(20)), 1, 0), IIF(TRIM(ftp_adresa) = @server, 1, 0)) = 1
    IF @id IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.bk_eMag_comenzi WHERE id_emag = @id AND data_raspuns IS NULL)
        RETURN
    DECLARE @destinatar NVARCHAR(100) = IIF(@nexus = 1, N'#' + CAST(@id AS NVARCHAR(20)), N'')
    DECLARE @tinta NVARCHAR(500) = IIF(@nexus = 1, N'@nexus', @server)
    INSERT INTO xecutive.dbo.mesaje (tip, server, ssl, [user], parola, destinatar, subiect, numeAtasament, atasament, societate)
    SELECT 'UPL', @tinta, @ssl, @user, @parola, @destinatar, N'Raspuns comanda ' + fisier, N'nexus_r_' + REPLACE(fisier, N'site_', N''),
           CAST(N'<?xml version="1.0" encoding="UTF-8"?><raspuns><comanda fisier="' + fisier + N'" stare="preluata" id="' + CAST(id AS NVARCHAR(20))
                + N'"/></raspuns>' AS VARBINARY(MAX)), @soc
      FROM dbo.bk_eMag_comenzi
     WHERE id_emag = @id AND data_raspuns IS NULL
     ORDER BY id
    DECLARE @lista NVARCHAR(MAX) = N''
    SELECT @lista = @lista + N'<fisier>nexus_r_' + REPLACE(fisier, N'site_', N'') + N'</fisier>' FROM dbo.bk_eMag_comenzi WHERE id_emag = @id AND data_raspuns IS NULL
    INSERT INTO xecutive.dbo.mesaje (tip, server, ssl, [user], parola, destinatar, subiect, numeAtasament, atasament, societate)
    VALUES ('UPL', @tinta, @ssl, @user, @parola, @destinatar, N'Transfer eMag', N'nexus_transfer_emag_complet.xml',
            CAST(N'<?xml version="1.0" encoding="UTF-8"?><transfer>' + @lista + N'</transfer>' AS VARBINARY(MAX)), @soc)
    UPDATE dbo.bk_eMag_comenzi SET data_raspuns = GETDATE() WHERE id_emag = @id AND data_raspuns IS NULL
END
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_EmagExport2 @server NVARCHAR(500), @ssl BIT, @user NVARCHAR(100), @parola NVARCHAR(100), @nexus BIT
AS EXEC dbo.Tasks_EmagExport @server, @ssl, @user, @parola, @nexus
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_EmagMarkExportOk @id_emag NUMERIC(18,0)
AS UPDATE dbo.bk_eMag SET data_export_ok = GETDATE() WHERE id = @id_emag
GO
