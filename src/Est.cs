/*
 * Summary statistics over nullable readings: every method first drops null and NaN values and
 * returns null when nothing is left, so a missing reading never counts as zero.
 */
using System;
using System.Collections.Generic;

namespace SaludPC
{
    public static class Est
    {
        /// <summary>Mediana. Se usa en las lecturas repetidas para descartar saltos, no el promedio, porque un solo pico sesga.</summary>
        public static double? Mediana(IEnumerable<double?> v)
        {
            var l = Valores(v);
            if (l.Count == 0) return null;
            l.Sort();
            int n = l.Count / 2;
            // An odd count takes the middle item and an even count averages the two middle ones:
            // {3,1,2} sorts to {1,2,3} and gives 2; {4,1,3,2} gives (2+3)/2 = 2.5.
            return l.Count % 2 == 1 ? l[n] : (l[n - 1] + l[n]) / 2.0;
        }

        public static double? Max(IEnumerable<double?> v)
        {
            var l = Valores(v);
            if (l.Count == 0) return null;
            double m = l[0];
            foreach (double x in l) if (x > m) m = x;
            return m;
        }

        public static double? Min(IEnumerable<double?> v)
        {
            var l = Valores(v);
            if (l.Count == 0) return null;
            double m = l[0];
            foreach (double x in l) if (x < m) m = x;
            return m;
        }

        public static double? Prom(IEnumerable<double?> v)
        {
            var l = Valores(v);
            if (l.Count == 0) return null;
            double s = 0;
            foreach (double x in l) s += x;
            return s / l.Count;
        }

        /// <summary>
        /// A missing side yields the other, so Max2(null, 5) is 5 and two nulls give null; Min2
        /// follows the same rule.
        /// </summary>
        public static double? Max2(double? a, double? b)
        {
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return Math.Max(a.Value, b.Value);
        }

        public static double? Min2(double? a, double? b)
        {
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return Math.Min(a.Value, b.Value);
        }

        private static List<double> Valores(IEnumerable<double?> l)
        {
            var res = new List<double>();
            // NaN is excluded because it makes every comparison false and turns any sum into NaN.
            foreach (double? x in l) if (x.HasValue && !double.IsNaN(x.Value)) res.Add(x.Value);
            return res;
        }
    }
}
