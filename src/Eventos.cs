using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SaludPC
{
    public class EventoInfo
    {
        public int Id;
        public string Proveedor;
        public DateTime? Fecha;
        public int Nivel;
        public string Xml;
    }

    public static class Eventos
    {
        /// <summary>Construye un filtro XPath con los criterios indicados.</summary>
        public static string XPath(string[] proveedores, int[] ids, int dias, int[] niveles = null)
        {
            var partes = new List<string>();
            if (proveedores != null && proveedores.Length > 0)
            {
                var lst = new List<string>();
                // Each name goes inside single quotes as given, for example "Provider[@Name='a' or
                // @Name='b']".
                foreach (string p in proveedores) lst.Add("@Name='" + p + "'");
                partes.Add("Provider[" + string.Join(" or ", lst.ToArray()) + "]");
            }
            if (ids != null && ids.Length > 0)
            {
                var lst = new List<string>();
                foreach (int i in ids) lst.Add("EventID=" + i.ToString(CultureInfo.InvariantCulture));
                partes.Add("(" + string.Join(" or ", lst.ToArray()) + ")");
            }
            if (niveles != null && niveles.Length > 0)
            {
                var lst = new List<string>();
                foreach (int n in niveles) lst.Add("Level=" + n.ToString(CultureInfo.InvariantCulture));
                partes.Add("(" + string.Join(" or ", lst.ToArray()) + ")");
            }
            if (dias > 0)
            {
                // Days to milliseconds: 7 gives 604800000. The long keeps values past about 24
                // days from overflowing int.
                long ms = (long)dias * 86400000L;
                partes.Add("TimeCreated[timediff(@SystemTime) <= " + ms.ToString(CultureInfo.InvariantCulture) + "]");
            }
            // With no criteria, "*" selects every event in the log.
            if (partes.Count == 0) return "*";
            // For example, ids {41} with 7 days gives "*[System[(EventID=41) and
            // TimeCreated[timediff(@SystemTime) <= 604800000]]]".
            return "*[System[" + string.Join(" and ", partes.ToArray()) + "]]";
        }

        /// <summary>
        /// Lee eventos de un registro con un tope duro. Sin tope, un registro de cientos
        /// de miles de eventos puede tardar minutos y dejar el reporte sin generar.
        /// conXml=false cuando solo se necesita contarlos: leer el XML completo de cada evento multiplica el tiempo.
        /// Devuelve null si el registro no se pudo consultar (distinto de "no hay eventos").
        /// </summary>
        public static List<EventoInfo> Leer(string log, string xpath, int max, bool conXml)
        {
            var res = new List<EventoInfo>();
            try
            {
                var q = new EventLogQuery(log, PathType.LogName, xpath);
                // Reading from newest to oldest means the cap keeps the most recent events.
                q.ReverseDirection = true; // del más reciente al más antiguo

                using (var lector = new EventLogReader(q))
                {
                    EventRecord e;
                    // The cap is checked before reading, so no record beyond max is fetched.
                    while (res.Count < max && (e = lector.ReadEvent()) != null)
                    {
                        using (e)
                        {
                            var ev = new EventoInfo();
                            ev.Id = e.Id;
                            ev.Proveedor = e.ProviderName;
                            ev.Fecha = e.TimeCreated;
                            // An event with no level is stored as 0.
                            ev.Nivel = e.Level ?? 0;
                            if (conXml)
                            {
                                try { ev.Xml = e.ToXml(); } catch { }
                            }
                            res.Add(ev);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Eventos " + log + " " + xpath, ex);
                return null; // null = no se pudo consultar
            }
            return res;
        }

        /// <summary>Cuenta eventos del criterio indicado; null si el registro no se pudo consultar.</summary>
        public static int? Contar(string log, string[] proveedores, int[] ids, int dias, int[] niveles = null)
        {
            // Capped at 20000, so the count never goes above 20000 even if the log holds more.
            List<EventoInfo> l = Leer(log, XPath(proveedores, ids, dias, niveles), 20000, false);
            return l == null ? (int?)null : l.Count;
        }

        /// <summary>Extrae un dato del XML del evento: &lt;Data Name='x'&gt;valor&lt;/Data&gt;.</summary>
        public static string Dato(string xml, string nombre)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            // Either quote style matches. The text is returned raw, with no entity decoding. Empty
            // self-closing Data elements do not match and give null.
            Match m = Regex.Match(xml, "<Data Name=['\"]" + Regex.Escape(nombre) + "['\"]>([^<]*)</Data>");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
