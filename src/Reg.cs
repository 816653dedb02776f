/*
 * Reads registry values through the 64-bit view and turns missing keys, missing values and access
 * errors into null, false or an empty array; Int and Str convert what Leer returns.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace SaludPC
{
    /// <summary>Acceso al registro que devuelve null en vez de excepción.</summary>
    public static class Reg
    {
        public static object Leer(RegistryHive hive, string ruta, string valor)
        {
            try
            {
                // Registry64 asks for the 64-bit view, so a 32-bit process on 64-bit Windows is
                // not redirected to the WOW6432Node branch.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(ruta))
                {
                    if (k == null) return null;
                    return k.GetValue(valor);
                }
            }
            catch { return null; }
        }

        public static int? Int(RegistryHive hive, string ruta, string valor)
        {
            object v = Leer(hive, ruta, valor);
            if (v == null) return null;
            // A DWORD converts directly and a numeric string such as "12" is parsed; anything else
            // gives null.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static string Str(RegistryHive hive, string ruta, string valor)
        {
            object v = Leer(hive, ruta, valor);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool Existe(RegistryHive hive, string ruta)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(ruta))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the caller's key and its view and does not dispose it; returns an empty array when
        /// the subkey is absent or unreadable.
        /// </summary>
        public static string[] NombresValores(RegistryKey raiz, string ruta)
        {
            try
            {
                using (var k = raiz.OpenSubKey(ruta))
                    return k == null ? new string[0] : k.GetValueNames();
            }
            catch { return new string[0]; }
        }
    }
}
