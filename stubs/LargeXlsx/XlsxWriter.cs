// Replacement for the unserved package LargeXlsx: an XlsxWriter with only the members PelreRex's
// TaskMentenanta calls. It streams the worksheets of a real .xlsx (a zip of SpreadsheetML, cells
// as inline strings) and writes the workbook parts when disposed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;

namespace LargeXlsx
{
    public enum XlsxCompressionLevel
    {
        None
    }

    public sealed class XlsxWriter : IDisposable
    {
        private readonly ZipArchive _zip;
        private readonly CompressionLevel _compression;
        private readonly List<string> _foi = new List<string>();
        private StreamWriter _foaie;
        private bool _randDeschis;

        /// <summary>
        /// XlsxCompressionLevel.None stores the parts uncompressed. Zip64 is written by ZipArchive
        /// by itself where an entry needs it, so the flag changes nothing here.
        /// </summary>
        public XlsxWriter(Stream stream, XlsxCompressionLevel compressionLevel, bool useZip64)
        {
            _zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
            _compression = CompressionLevel.NoCompression;
        }

        public XlsxWriter BeginWorksheet(string name)
        {
            InchideFoaia();
            _foi.Add(name);
            _foaie = new StreamWriter(_zip.CreateEntry($"xl/worksheets/sheet{_foi.Count}.xml", _compression).Open());
            _foaie.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            return this;
        }

        public XlsxWriter BeginRow()
        {
            if (_foaie == null) throw new InvalidOperationException("BeginWorksheet must be called before BeginRow");
            if (_randDeschis) _foaie.Write("</row>");
            _foaie.Write("<row>");
            _randDeschis = true;
            return this;
        }

        public XlsxWriter Write(string value)
        {
            if (!_randDeschis) throw new InvalidOperationException("BeginRow must be called before Write");
            _foaie.Write("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">");
            _foaie.Write(SecurityElement.Escape(CurataXml(value ?? "")));
            _foaie.Write("</t></is></c>");
            return this;
        }

        /// <summary>
        /// No styles part is written here, unlike LargeXlsx, which also writes a stylesheet when
        /// disposed; the package holds only the content types, the two relationship parts, the
        /// workbook and the sheets.
        /// </summary>
        public void Dispose()
        {
            InchideFoaia();
            var sheets = new System.Text.StringBuilder();
            var rels = new System.Text.StringBuilder();
            var types = new System.Text.StringBuilder();
            for (var i = 1; i <= _foi.Count; i++)
            {
                sheets.Append($"<sheet name=\"{SecurityElement.Escape(_foi[i - 1])}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
                rels.Append($"<Relationship Id=\"rId{i}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
                types.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            }
            const string antet = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
            ScrieParte("[Content_Types].xml", antet + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" + types + "</Types>");
            ScrieParte("_rels/.rels", antet + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            ScrieParte("xl/workbook.xml", antet + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>" + sheets + "</sheets></workbook>");
            ScrieParte("xl/_rels/workbook.xml.rels", antet + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>");
            _zip.Dispose();
        }

        private void InchideFoaia()
        {
            if (_foaie == null) return;
            if (_randDeschis) _foaie.Write("</row>");
            _foaie.Write("</sheetData></worksheet>");
            _foaie.Dispose();
            _foaie = null;
            _randDeschis = false;
        }

        private void ScrieParte(string nume, string continut)
        {
            using (var writer = new StreamWriter(_zip.CreateEntry(nume, _compression).Open()))
            {
                writer.Write(continut);
            }
        }

        /// <summary>
        /// XML 1.0 has no form for most control characters, so they are left out of a cell.
        /// </summary>
        private static string CurataXml(string value)
        {
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == '\t' || c == '\n' || c == '\r' || c >= ' ') sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
