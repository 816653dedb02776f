// Sustituto del registro de eventos (System.Diagnostics.Eventing.Reader), que Mono no tiene.
// Solo tiene lo que usa src/Eventos.cs. Responde desde eventos.json en la carpeta que nombra la
// variable EQUIPO, leído al abrir el lector:
// { "<registro>": [ { "Id": 41, "Proveedor": "...", "Nivel": 1, "HaceHoras": 30, "Datos": { "<nombre>": "<texto>" } } ] }
// Evalúa el XPath que arma Eventos.XPath (proveedores, ids, niveles, timediff o *). Un registro que
// no está en el archivo no se puede abrir, como en Windows.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName, FilePath }

    public class EventLogQuery
    {
        internal readonly string Registro, Filtro;
        public bool ReverseDirection { get; set; }
        /// <summary>
        /// pathType is ignored here: the path is always looked up as a log name in eventos.json,
        /// while the real class with PathType.FilePath opens a saved log file.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query) { Registro = path; Filtro = query; }
    }

    public class EventRecord : IDisposable
    {
        public int Id { get; internal set; }
        public string ProviderName { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public byte? Level { get; internal set; }
        internal Dictionary<string, object> Datos = new Dictionary<string, object>();

        public string ToXml()
        {
            StringBuilder x = new StringBuilder("<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System>");
            x.Append("<Provider Name='").Append(SecurityElement.Escape(ProviderName)).Append("'/><EventID>").Append(Id).Append("</EventID><Level>").Append(Level)
             .Append("</Level><TimeCreated SystemTime='").Append(TimeCreated.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)).Append("'/></System><EventData>");
            foreach (KeyValuePair<string, object> d in Datos)
                x.Append("<Data Name='").Append(SecurityElement.Escape(d.Key)).Append("'>").Append(SecurityElement.Escape(Convert.ToString(d.Value, CultureInfo.InvariantCulture))).Append("</Data>");
            return x.Append("</EventData></Event>").ToString();
        }

        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> eventos = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            string dir = Environment.GetEnvironmentVariable("EQUIPO");
            string ruta = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "eventos.json");
            object[] lista = null;
            if (ruta != null && File.Exists(ruta))
                foreach (KeyValuePair<string, object> kv in (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ruta)))
                    if (string.Equals(kv.Key, eventQuery.Registro, StringComparison.OrdinalIgnoreCase)) lista = kv.Value as object[];
            // A missing log throws InvalidOperationException here, while the real reader throws
            // EventLogNotFoundException.
            if (lista == null) throw new InvalidOperationException("The specified channel could not be found: " + eventQuery.Registro);

            // Only provider names, EventID, Level and the timediff bound are read from the query;
            // any other XPath condition is ignored here, whereas the real reader evaluates the
            // whole expression.
            string f = eventQuery.Filtro;
            Match prov = Regex.Match(f, @"Provider\[([^\]]*)\]");
            List<string> proveedores = new List<string>();
            foreach (Match p in Regex.Matches(prov.Value, "@Name='([^']*)'")) proveedores.Add(p.Groups[1].Value);
            List<int> ids = Numeros(f, "EventID"), niveles = Numeros(f, "Level");
            Match ms = Regex.Match(f, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            DateTime ahora = DateTime.Now;

            List<EventRecord> res = new List<EventRecord>();
            foreach (IDictionary<string, object> e in lista)
            {
                EventRecord r = new EventRecord();
                r.Id = Convert.ToInt32(e["Id"]);
                r.ProviderName = e.ContainsKey("Proveedor") ? (string)e["Proveedor"] : "";
                r.Level = e.ContainsKey("Nivel") ? (byte?)Convert.ToByte(e["Nivel"]) : 4;
                r.TimeCreated = ahora.AddHours(-(e.ContainsKey("HaceHoras") ? Convert.ToDouble(e["HaceHoras"], CultureInfo.InvariantCulture) : 0));
                if (e.ContainsKey("Datos")) r.Datos = new Dictionary<string, object>((IDictionary<string, object>)e["Datos"]);
                if (proveedores.Count > 0 && !proveedores.Contains(r.ProviderName)) continue;
                if (ids.Count > 0 && !ids.Contains(r.Id)) continue;
                if (niveles.Count > 0 && !niveles.Contains(r.Level.Value)) continue;
                if (ms.Success && (ahora - r.TimeCreated.Value).TotalMilliseconds > double.Parse(ms.Groups[1].Value, CultureInfo.InvariantCulture)) continue;
                res.Add(r);
            }
            res.Sort((a, b) => eventQuery.ReverseDirection ? b.TimeCreated.Value.CompareTo(a.TimeCreated.Value) : a.TimeCreated.Value.CompareTo(b.TimeCreated.Value));
            foreach (EventRecord r in res) eventos.Enqueue(r);
        }

        private static List<int> Numeros(string filtro, string campo)
        {
            List<int> l = new List<int>();
            foreach (Match m in Regex.Matches(filtro, campo + @"=(\d+)")) l.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            return l;
        }

        public EventRecord ReadEvent() { return eventos.Count > 0 ? eventos.Dequeue() : null; }

        public void Dispose() { }
    }
}
