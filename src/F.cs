using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace SaludPC
{
    /// <summary>Formato del reporte: un solo idioma, una sola forma de mostrar cada dato.</summary>
    public static class F
    {
        private static CultureInfo ObtenerCultura()
        {
            // Falls back to the invariant culture if es-MX is unavailable on the machine.
            try { return CultureInfo.GetCultureInfo("es-MX"); }
            catch { return CultureInfo.InvariantCulture; }
        }
        public static readonly CultureInfo Cult = ObtenerCultura();

        /// <summary>Número con separador de miles y hasta N decimales.</summary>
        public static string N(double v, int decimales)
        {
            // Trailing zeros are dropped: N(1234.5, 2) gives "1,234.5" with es-MX separators.
            return v.ToString((decimales > 0 ? "#,0." + new string('#', decimales) : "#,0"), Cult);
        }

        /// <summary>Bytes a unidad legible.</summary>
        public static string Bytes(double b)
        {
            // Decimal units (powers of 1000): 1.5e9 gives "1.5 GB". Anything below 1e6 is shown in
            // whole KB.
            if (b >= 1e12) return N(b / 1e12, 2) + " TB";
            if (b >= 1e9) return N(b / 1e9, 1) + " GB";
            if (b >= 1e6) return N(b / 1e6, 0) + " MB";
            return N(b / 1e3, 0) + " KB";
        }

        public static string Fecha(DateTime d) { return d.ToString("dd/MM/yyyy", Cult); }
        public static string FechaHora(DateTime d) { return d.ToString("dd/MM/yyyy HH:mm", Cult); }

        /// <summary>Escapa HTML.</summary>
        public static string Html(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>Une piezas no vacías.</summary>
        public static string Unir(IEnumerable<string> partes, string sep)
        {
            var l = new List<string>();
            // Null and empty pieces are skipped, so no separator is doubled.
            foreach (string p in partes) if (!string.IsNullOrEmpty(p)) l.Add(p);
            return string.Join(sep, l.ToArray());
        }
    }
}
