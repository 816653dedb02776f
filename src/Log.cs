using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SaludPC
{
    /// <summary>
    /// Registro de diagnóstico. Cada consulta (WMI, sensores, procesos) que falle se
    /// anota aquí con su motivo, por si un dato aparece vacío y se necesita saber por qué.
    /// </summary>
    public static class Log
    {
        private static readonly List<string> lineas = new List<string>();
        private static readonly object candado = new object();

        public static void Info(string msg) { Agregar("INFO", msg); }

        public static void Error(string contexto, Exception ex)
        {
            // A null exception logs only the context.
            string det = ex == null ? "" : (ex.GetType().Name + " - " + ex.Message);
            Agregar("ERROR", contexto + ": " + det);
        }

        private static void Agregar(string nivel, string msg)
        {
            // Agregar and Guardar share this lock, so a save never copies the list while a line is
            // being added.
            lock (candado)
                lineas.Add(DateTime.Now.ToString("HH:mm:ss") + " [" + nivel + "] " + msg);
        }

        public static void Guardar(string ruta)
        {
            try
            {
                // Written as UTF-8 with a BOM. Write failures are swallowed so saving the log
                // never stops the report.
                lock (candado)
                    File.WriteAllLines(ruta, lineas.ToArray(), new UTF8Encoding(true));
            }
            catch { }
        }
    }
}
