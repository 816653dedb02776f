// Sustituto de WMI (System.Management) para compilar y correr fuera de Windows, donde Mono no lo
// implementa. Solo tiene lo que usa src/. Responde desde wmi.json en la carpeta que nombra la
// variable EQUIPO, leído en cada consulta:
// { "<espacio de nombres>": { "<clase>": [ { "<propiedad>": valor, ... } ] } }  (sin distinguir mayúsculas)
// Evalúa el WQL de src/: SELECT lista o * FROM clase [WHERE cond AND cond ...], con
// cond = propiedad (= | <> | LIKE) literal, o propiedad IS NOT NULL.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementScope
    {
        internal readonly string Ruta;
        public ManagementScope(string path) { Ruta = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Texto;
        public ObjectQuery(string query) { Texto = query; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Propiedades = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Como el real: una propiedad que el objeto no tiene lanza una excepción.
        public object this[string propertyName]
        {
            get
            {
                object v;
                // The exception is KeyNotFoundException here, while System.Management throws
                // ManagementException.
                if (!Propiedades.TryGetValue(propertyName, out v)) throw new KeyNotFoundException("Not found: " + propertyName);
                return v;
            }
        }

        // Valor JSON como lo da WMI: string[], ushort[] u objeto incrustado.
        internal static object Convertir(object v)
        {
            IDictionary<string, object> d = v as IDictionary<string, object>;
            if (d != null)
            {
                ManagementBaseObject o = new ManagementBaseObject();
                foreach (KeyValuePair<string, object> kv in d) o.Propiedades[kv.Key] = Convertir(kv.Value);
                return o;
            }
            ICollection a = v as ICollection;
            if (a == null) return v;
            List<object> l = new List<object>();
            foreach (object x in a) l.Add(x);
            if (l.Exists(x => x is string)) return l.ConvertAll(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray();
            return l.ConvertAll(x => Convert.ToUInt16(x, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // Devuelve la propiedad de la instancia que lleva el nombre del método.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            return this[methodName] as ManagementBaseObject;
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope ambito;
        private readonly ObjectQuery consulta;

        /// <summary>
        /// options are ignored, so Timeout, ReturnImmediately and Rewindable change nothing here,
        /// unlike in System.Management.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) { ambito = scope; consulta = query; }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection res = new ManagementObjectCollection();
            Match m = Regex.Match(consulta.Texto, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ArgumentException("Consulta no válida: " + consulta.Texto);
            string dir = Environment.GetEnvironmentVariable("EQUIPO");
            string ruta = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "wmi.json");
            if (ruta == null || !File.Exists(ruta)) return res;
            object datos = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ruta));
            // An unknown namespace or class gives an empty collection here, where real WMI throws
            // ManagementException.
            foreach (object fila in Buscar(Buscar(datos, ambito.Ruta), m.Groups[2].Value) as object[] ?? new object[0])
            {
                IDictionary<string, object> d = fila as IDictionary<string, object>;
                if (d == null || (m.Groups[3].Success && !Cumple(d, m.Groups[3].Value))) continue;
                ManagementObject o = new ManagementObject();
                if (m.Groups[1].Value.Trim() == "*")
                    foreach (KeyValuePair<string, object> kv in d) o.Propiedades[kv.Key] = ManagementBaseObject.Convertir(kv.Value);
                else
                    foreach (string p in m.Groups[1].Value.Split(','))
                        o.Propiedades[p.Trim()] = ManagementBaseObject.Convertir(Buscar(d, p.Trim()));
                res.Add(o);
            }
            return res;
        }

        private static object Buscar(object nodo, string clave)
        {
            IDictionary<string, object> d = nodo as IDictionary<string, object>;
            if (d != null) foreach (KeyValuePair<string, object> kv in d) if (string.Equals(kv.Key, clave, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        private static bool Cumple(IDictionary<string, object> fila, string donde)
        {
            foreach (string cond in Regex.Split(donde, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match c = Regex.Match(cond, @"^\s*(\w+)\s*(?:(IS\s+NOT\s+NULL)|(=|<>|LIKE)\s*(.+?))\s*$", RegexOptions.IgnoreCase);
                if (!c.Success) throw new ArgumentException("Condición no válida: " + cond);
                object v = Buscar(fila, c.Groups[1].Value);
                if (c.Groups[2].Success) { if (v == null) return false; continue; }
                if (v == null) return false;
                string op = c.Groups[3].Value.ToUpperInvariant(), lit = c.Groups[4].Value;
                bool igual;
                if (lit.StartsWith("'") && lit.EndsWith("'"))
                {
                    string t = lit.Substring(1, lit.Length - 2), s = Convert.ToString(v, CultureInfo.InvariantCulture);
                    // Only % and _ act as LIKE wildcards here; WQL also accepts bracketed
                    // character sets.
                    igual = op == "LIKE"
                        ? Regex.IsMatch(s, "^" + Regex.Escape(t).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                        : string.Equals(s, t, StringComparison.OrdinalIgnoreCase);
                }
                else if (lit.Equals("True", StringComparison.OrdinalIgnoreCase) || lit.Equals("False", StringComparison.OrdinalIgnoreCase))
                    igual = v is bool && (bool)v == lit.Equals("True", StringComparison.OrdinalIgnoreCase);
                else
                    igual = !(v is bool) && !(v is string) && Convert.ToDouble(v, CultureInfo.InvariantCulture) == double.Parse(lit, CultureInfo.InvariantCulture);
                if (op == "<>" ? igual : !igual) return false;
            }
            return true;
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        // Fecha CIM: yyyyMMddHHmmss.ffffff seguida del desfase con UTC en minutos (+060, -300).
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime f = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int desfase = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(f.AddMinutes(-desfase), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
