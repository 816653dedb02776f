using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace SaludPC
{
    /// <summary>
    /// Acceso a WMI que no lanza excepciones: una consulta que falla devuelve una
    /// lista vacía y queda anotada en el log.
    /// </summary>
    public static class Wmi
    {
        public const string Cimv2 = @"root\cimv2";
        public const string RootWmi = @"root\wmi";
        public const string Storage = @"root\Microsoft\Windows\Storage";

        /// <summary>Ejecuta una consulta y devuelve los objetos ya recorridos.</summary>
        public static List<ManagementBaseObject> Consultar(string ns, string consulta)
        {
            var lista = new List<ManagementBaseObject>();
            try
            {
                var scope = new ManagementScope(ns);
                var opts = new EnumerationOptions();
                // Each enumeration may take up to 60 s. ReturnImmediately with a non-rewindable
                // result gives a forward-only pass, so objects are copied into the list to outlive
                // the searcher.
                opts.Timeout = TimeSpan.FromSeconds(60);
                opts.ReturnImmediately = true;
                opts.Rewindable = false;

                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery(consulta), opts))
                using (var col = s.Get())
                    foreach (ManagementBaseObject o in col)
                        lista.Add(o);
            }
            catch (Exception ex)
            {
                // Any failure yields an empty list, so an empty result may mean either no objects
                // or an error; only the log tells them apart.
                Log.Error("WMI " + ns + " | " + consulta, ex);
            }
            return lista;
        }

        public static ManagementBaseObject Primero(string ns, string consulta)
        {
            List<ManagementBaseObject> l = Consultar(ns, consulta);
            // Null both when nothing matched and when the query failed.
            return l.Count > 0 ? l[0] : null;
        }

        public static object P(ManagementBaseObject o, string nombre)
        {
            if (o == null) return null;
            // The indexer throws for an unknown property name; that becomes null.
            try { return o[nombre]; } catch { return null; }
        }

        public static string S(ManagementBaseObject o, string nombre)
        {
            object v = P(o, nombre);
            if (v == null) return null;
            // Invariant culture keeps conversion independent of the machine's locale.
            string t = Convert.ToString(v, CultureInfo.InvariantCulture);
            return t == null ? null : t.Trim();
        }

        public static double? D(ManagementBaseObject o, string nombre)
        {
            object v = P(o, nombre);
            if (v == null) return null;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static bool? B(ManagementBaseObject o, string nombre)
        {
            object v = P(o, nombre);
            if (v == null) return null;
            try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static DateTime? Fecha(ManagementBaseObject o, string nombre)
        {
            string s = S(o, nombre);
            if (string.IsNullOrEmpty(s)) return null;
            // Expects a CIM datetime string. Text that does not parse gives null.
            try { return ManagementDateTimeConverter.ToDateTime(s); }
            catch { return null; }
        }

        /// <summary>
        /// Consulta de rendimiento: estos contadores se calculan en el cociente de dos
        /// lecturas consecutivas, por eso se hace dos veces con una espera entre ambas.
        /// La primera inicia el cálculo; la segunda trae la cifra.
        /// </summary>
        public static List<ManagementBaseObject> Rendimiento(string consulta)
        {
            // This first result is thrown away; only the second carries the computed values.
            Consultar(Cimv2, consulta);
            Thread.Sleep(1000);
            return Consultar(Cimv2, consulta);
        }
    }
}
