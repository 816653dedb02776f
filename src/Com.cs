/*
 * Creates COM objects from a ProgID and reads properties or calls methods on them by name through
 * reflection, so callers only handle plain object references.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SaludPC
{
    /// <summary>
    /// Objetos COM creados por ProgID y usados con enlace tardío (reflexión),
    /// sin referencias a ensamblados de interoperabilidad.
    /// </summary>
    public static class Com
    {
        /// <summary>
        /// Returns null when the ProgID is not registered; an error while creating the instance is
        /// not caught here.
        /// </summary>
        public static object Crear(string progId)
        {
            Type t = Type.GetTypeFromProgID(progId);
            if (t == null) return null;
            return Activator.CreateInstance(t);
        }

        public static object Get(object o, string propiedad, params object[] args)
        {
            return o.GetType().InvokeMember(propiedad, BindingFlags.GetProperty, null, o, args);
        }

        public static object Llamar(object o, string metodo, params object[] args)
        {
            return o.GetType().InvokeMember(metodo, BindingFlags.InvokeMethod, null, o, args);
        }

        public static void Liberar(object o)
        {
            // Null and non-COM objects are skipped, and any release error is swallowed.
            try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
            catch { }
        }
    }
}
