/*
 * Wraps JavaScriptSerializer to parse and write JSON, and reads parsed trees by key path: Get
 * walks nested dictionaries, and Num, Str, Bool, Arr and Obj convert the node it reaches or return
 * null (an empty array for Arr) when the type does not fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace SaludPC
{
    public static class Json
    {
        private static JavaScriptSerializer Nuevo()
        {
            // A new serializer is made per call, with the length limit raised to int.MaxValue and
            // the nesting depth to 512, so large or deep documents are not refused.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };
        }

        public static object Parse(string texto)
        {
            // Null or empty text gives null without parsing; malformed text is not caught here.
            if (string.IsNullOrEmpty(texto)) return null;
            return Nuevo().DeserializeObject(texto);
        }

        public static string Serializar(object o)
        {
            return Nuevo().Serialize(o);
        }

        /// <summary>
        /// Recorre la ruta de claves. Devuelve null en cualquier nivel ausente.
        /// Los números llegan como decimal. Nada de esto lanza excepción.
        /// </summary>
        public static object Get(object nodo, params string[] ruta)
        {
            object cur = nodo;
            // An empty path returns the node itself; with {"a":3}, Get(n, "a", "b") is null
            // because 3 is not a dictionary.
            foreach (string k in ruta)
            {
                IDictionary<string, object> d = cur as IDictionary<string, object>;
                if (d == null || !d.ContainsKey(k)) return null;
                cur = d[k];
            }
            return cur;
        }

        public static double? Num(object nodo, params string[] ruta)
        {
            object v = Get(nodo, ruta);
            // Booleans are refused so that true does not turn into 1.0.
            if (v == null || v is bool || v is System.Collections.IDictionary || v is object[])
                return null;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static string Str(object nodo, params string[] ruta)
        {
            object v = Get(nodo, ruta);
            if (v == null || v is System.Collections.IDictionary || v is object[]) return null;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool? Bool(object nodo, params string[] ruta)
        {
            object v = Get(nodo, ruta);
            // Only a real boolean counts; the string "true" gives null.
            if (v is bool) return (bool)v;
            return null;
        }

        public static object[] Arr(object nodo, params string[] ruta)
        {
            object v = Get(nodo, ruta);
            object[] a = v as object[];
            if (a != null) return a;
            System.Collections.ArrayList l = v as System.Collections.ArrayList;
            return l != null ? l.ToArray() : new object[0];
        }

        public static IDictionary<string, object> Obj(object nodo, params string[] ruta)
        {
            return Get(nodo, ruta) as IDictionary<string, object>;
        }
    }
}
