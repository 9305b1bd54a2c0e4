/*
 * Splits CSV text into rows of cells, with the separator picked from the first line, and stops
 * once max rows are collected. Quoted cells may hold separators, line breaks and doubled quotes.
 */
using System.Text;

namespace Telronex.Core.Chat;

/// <summary>Importação de contatos: leitor RFC-4180 parcimonioso (vírgula/ponto e vírgula, aspas).</summary>
public static class Csv
{
    public static List<List<string>> Parse(string text, int max = 501)
    {
        var s = (text ?? "").TrimStart('\uFEFF');
        var first = s.Split('\n')[0];
        // Ties go to ';': "a;b,c" splits into two pieces either way, so ';' is chosen.
        var sep = first.Split(';').Length >= first.Split(',').Length ? ';' : ',';
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var q = false;
        for (var i = 0; i < s.Length && rows.Count < max; i++)
        {
            var ch = s[i];
            if (q)
            {
                if (ch == '"')
                {
                    // Inside quotes, "" adds one literal quote, and a single quote ends the quoted
                    // part.
                    if (i + 1 < s.Length && s[i + 1] == '"') { cell.Append('"'); i++; }
                    else q = false;
                }
                else cell.Append(ch);
                continue;
            }
            if (ch == '"') q = true;
            else if (ch == sep) { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n') { row.Add(cell.ToString().TrimEnd('\r')); rows.Add(row); row = []; cell.Clear(); }
            else cell.Append(ch);
        }
        // A last line with no trailing newline still becomes a row, as long as the limit allows.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString().TrimEnd('\r'));
            if (rows.Count < max) rows.Add(row);
        }
        return rows;
    }
}
