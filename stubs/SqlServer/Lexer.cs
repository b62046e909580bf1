// Stand-in for SQL Server: a T-SQL tokenizer (enough for the project's SQL) and the renderer that writes
// tokens back as SQLite text.
using System.Text;

namespace SqlServerStandIn;

enum TK { Word, Quoted, Str, Num, Var, Temp, Op, LP, RP, Comma, Dot, Semi }

readonly record struct Tok(TK K, string T)
{
    /// <summary>Upper-case text of a word (keywords), else the text.</summary>
    public string U => K == TK.Word ? T.ToUpperInvariant() : T;
    public bool Is(string kw) => K == TK.Word && T.Equals(kw, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => K == TK.Op && T == op;
    public bool IsName => K is TK.Word or TK.Quoted;
    public override string ToString() => T;
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && s[i] == '/' && s[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && s[i] == '*' && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < n);
                continue;
            }
            int st = i;
            // The N prefix is dropped, so N'x' and 'x' become the same token, while SQL Server
            // types them as nvarchar and varchar.
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; st = i; }
            if (c == '\'')
            {
                i++;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') i += 2; else break; } else i++; }
                i++;
                r.Add(new(TK.Str, s[st..Math.Min(i, n)]));
                continue;
            }
            if (c == '[')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == ']') { if (i + 1 < n && s[i + 1] == ']') { sb.Append(']'); i += 2; } else break; } else sb.Append(s[i++]); }
                i++;
                r.Add(new(TK.Quoted, sb.ToString()));
                continue;
            }
            // Double quotes always delimit a name, as with QUOTED_IDENTIFIER ON; with that setting
            // OFF, SQL Server reads them as a string.
            if (c == '"')
            {
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == '"') { if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; } else break; } else sb.Append(s[i++]); }
                i++;
                r.Add(new(TK.Quoted, sb.ToString()));
                continue;
            }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                var w = s[st..i];
                r.Add(new(c == '@' ? TK.Var : c == '#' ? TK.Temp : TK.Word, w));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                    r.Add(new(TK.Num, s[st..i])); continue;
                }
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] is '+' or '-')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                r.Add(new(TK.Num, s[st..i]));
                continue;
            }
            i++;
            switch (c)
            {
                case '(': r.Add(new(TK.LP, "(")); continue;
                case ')': r.Add(new(TK.RP, ")")); continue;
                case ',': r.Add(new(TK.Comma, ",")); continue;
                case '.': r.Add(new(TK.Dot, ".")); continue;
                case ';': r.Add(new(TK.Semi, ";")); continue;
            }
            if (i < n)
            {
                var two = s.Substring(st, 2);
                if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=" or "%=" or "&=" or "|=" or "^=" or "::")
                { i++; r.Add(new(TK.Op, two)); continue; }
            }
            r.Add(new(TK.Op, c.ToString()));
        }
        return r;
    }

    /// <summary>Writes tokens as SQLite text: names in double quotes, hex numbers as blobs.</summary>
    public static string Render(IList<Tok> t, int from = 0, int to = -1)
    {
        if (to < 0) to = t.Count;
        var sb = new StringBuilder();
        for (int i = from; i < to; i++)
        {
            var k = t[i];
            if (i > from && k.K is not (TK.Dot or TK.Comma or TK.RP) && t[i - 1].K is not (TK.Dot or TK.LP) && !(k.K == TK.LP && t[i - 1].K is TK.Word or TK.Quoted)) sb.Append(' ');
            sb.Append(k.K switch
            {
                TK.Quoted => "\"" + k.T.Replace("\"", "\"\"") + "\"",
                TK.Temp => "\"" + k.T + "\"",
                TK.Num when k.T.StartsWith("0x", StringComparison.OrdinalIgnoreCase) => "X'" + (k.T.Length % 2 == 1 ? "0" : "") + k.T[2..] + "'",
                _ => k.T
            });
        }
        return sb.ToString();
    }

    /// <summary>Index of the parenthesis that closes the one at <paramref name="lp"/>.</summary>
    public static int Close(IList<Tok> t, int lp)
    {
        int d = 0;
        for (int i = lp; i < t.Count; i++)
        {
            if (t[i].K == TK.LP) d++;
            else if (t[i].K == TK.RP && --d == 0) return i;
        }
        throw new SqlError(102, "Incorrect syntax near '('. A parenthesis is not closed.", 15);
    }

    /// <summary>Splits t[from..to) at commas outside parentheses.</summary>
    public static List<(int from, int to)> SplitCommas(IList<Tok> t, int from, int to)
    {
        var r = new List<(int, int)>();
        int d = 0, st = from;
        for (int i = from; i < to; i++)
        {
            if (t[i].K == TK.LP) d++;
            else if (t[i].K == TK.RP) d--;
            else if (t[i].K == TK.Comma && d == 0) { r.Add((st, i)); st = i + 1; }
        }
        if (to > st) r.Add((st, to));
        return r;
    }

    public static string Unquote(string str) => str.Length >= 2 && str[0] == '\'' ? str[1..^1].Replace("''", "'") : str;
    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
}
