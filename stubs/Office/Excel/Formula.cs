// Part of the Office stand-in: computes the formulas of the Excel stand-in when a cell is read —
// numbers, text in quotes, cell references and ranges, + - * / and brackets, SUM, AVERAGE, MIN,
// MAX, COUNT. Anything else gives Excel's error text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OfficeHost.Excel
{
    /// <summary>
    /// Sum, Product, Unary and Atom parse by recursive descent over one shared cursor. Eval
    /// requires all the text to be consumed, and references read back through Worksheet.ValueAt
    /// with the depth passed on.
    /// </summary>
    public class Formula
    {
        readonly Worksheet _ws; readonly string _s; readonly int _depth; int _pos;
        Formula(Worksheet ws, string s, int depth) { _ws = ws; _s = s; _depth = depth; }

        /// <summary>The formula with its relative row references (no $ before the row) moved by delta rows; text in quotes stays.</summary>
        public static string ShiftRows(string formula, int delta)
        {
            return Regex.Replace(formula, @"""[^""]*""|(?<![A-Za-z0-9_.])(\$?[A-Za-z]{1,3})(\$?)(\d+)(?![\dA-Za-z_(])",
                m => !m.Groups[1].Success || m.Groups[2].Value == "$" ? m.Value : m.Groups[1].Value + (int.Parse(m.Groups[3].Value) + delta));
        }

        public static object Eval(Worksheet ws, string formula, int depth)
        {
            var f = new Formula(ws, formula, depth);
            try
            {
                var v = f.Sum();
                f.Skip();
                if (f._pos < f._s.Length) return "#ИМЯ?";
                return v is List<object> list ? list.FirstOrDefault() : v;
            }
            catch (DivideByZeroException) { return "#ДЕЛ/0!"; }
            catch (Exception) { return "#ЗНАЧ!"; }
        }

        void Skip() { while (_pos < _s.Length && _s[_pos] == ' ') _pos++; }
        bool Take(char c) { Skip(); if (_pos < _s.Length && _s[_pos] == c) { _pos++; return true; } return false; }

        static double Num(object v)
        {
            if (v is List<object> l) v = l.FirstOrDefault();
            return v == null ? 0 : v is double d ? d : v is bool b ? (b ? 1 : 0) : double.Parse(v.ToString(), CultureInfo.InvariantCulture);
        }

        object Sum()
        {
            object v = Product();
            for (;;)
            {
                if (Take('+')) v = Num(v) + Num(Product());
                else if (Take('-')) v = Num(v) - Num(Product());
                else return v;
            }
        }

        object Product()
        {
            object v = Unary();
            for (;;)
            {
                if (Take('*')) v = Num(v) * Num(Unary());
                else if (Take('/')) { double d = Num(Unary()); if (d == 0) throw new DivideByZeroException(); v = Num(v) / d; }
                else return v;
            }
        }

        object Unary() { return Take('-') ? -Num(Unary()) : Atom(); }

        object Atom()
        {
            Skip();
            if (Take('(')) { var v = Sum(); if (!Take(')')) throw new FormatException(); return v; }
            var rest = _s.Substring(_pos);
            Match m;
            if ((m = Regex.Match(rest, "^\"([^\"]*)\"")).Success) { _pos += m.Length; return m.Groups[1].Value; }
            // Numbers in exponent form or with a leading point, such as 1E3 or .5, do not parse
            // here; Excel accepts them.
            if ((m = Regex.Match(rest, @"^\d+(\.\d+)?")).Success) { _pos += m.Length; return double.Parse(m.Value, CultureInfo.InvariantCulture); }
            if ((m = Regex.Match(rest, @"^([A-Za-z]+)\(")).Success)
            {
                _pos += m.Length;
                var items = new List<object>();
                if (!Take(')'))
                {
                    do { var a = Sum(); if (a is List<object> l) items.AddRange(l); else items.Add(a); } while (Take(',') || Take(';'));
                    if (!Take(')')) throw new FormatException();
                }
                // Error texts from referenced cells are skipped here and give #ЗНАЧ! in
                // arithmetic, where Excel passes the referenced error on. An unknown function also
                // gives #ЗНАЧ!, not Excel's #ИМЯ?.
                var nums = items.Where(x => x is double).Cast<double>().ToList();
                switch (m.Groups[1].Value.ToUpperInvariant())
                {
                    case "SUM": return nums.Sum();
                    case "AVERAGE": if (nums.Count == 0) throw new DivideByZeroException(); return nums.Average();
                    case "MIN": return nums.Count == 0 ? 0 : nums.Min();
                    case "MAX": return nums.Count == 0 ? 0 : nums.Max();
                    case "COUNT": return (double)nums.Count;
                    default: throw new FormatException();
                }
            }
            if ((m = Regex.Match(rest, @"^\$?[A-Za-z]{1,3}\$?\d+(:\$?[A-Za-z]{1,3}\$?\d+)?")).Success)
            {
                _pos += m.Length;
                var r = _ws.Range(m.Value);
                if (r.R1 == r.R2 && r.C1 == r.C2) return _ws.ValueAt(r.R1, r.C1, _depth);
                var list = new List<object>();
                for (int i = r.R1; i <= r.R2; i++) for (int j = r.C1; j <= r.C2; j++) list.Add(_ws.ValueAt(i, j, _depth));
                return list;
            }
            throw new FormatException();
        }
    }
}
