/*
 * Holds disk data. Atributo carries one SMART attribute's normalized value, worst value,
 * threshold, raw value and failure flag. Disco collects a drive's identity, drive letters, bus and
 * capacity, its SMART attributes keyed by ID, and its health figures. Disco also normalizes serial
 * numbers for comparison and builds a display title.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;

namespace SaludPC
{
    #region Datos del disco

    /// <summary>Un atributo SMART</summary>
    public class Atributo
    {
        public int Id;
        public string Nombre = "";
        public double Valor;
        public double Peor;
        public double Umbral;
        public double Raw;
        public string WhenFailed = "";
    }

    public class Disco
    {
        public string Modelo = "";
        public string Serie = "";
        public string Firmware = "";
        public string Tipo = "?"; // SSD / HDD / ?
        public string Bus = "";
        public int? Numero;
        public List<string> Letras = new List<string>();
        public double? Capacidad;
        public bool EsUsb;
        public double TamSector = 512;
        public Dictionary<int, Atributo> Attrs = new Dictionary<int, Atributo>();

        // smartctl
        public bool ConSmartctl;
        public bool? SmartOk;
        public double? Temp;
        public double? Horas;
        public object Nvme;
        public double? PctUsadoStats;
        public double? SectoresEscritos;

        public int? Salud;
        public double? Wear;
        public double? ErroresLectura;
        public double? ErroresEscritura;

        public string SerieNorm
        {
            // Recomputed from Serie on every access.
            get { return Normalizar(Serie); }
        }

        /// <summary>
        /// Strips everything but ASCII letters and digits, then uppercases; null or empty input
        /// gives an empty string. For example, "ab-12 cd" becomes "AB12CD".
        /// </summary>
        public static string Normalizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return Regex.Replace(s, "[^A-Za-z0-9]", "").ToUpperInvariant();
        }

        public Atributo A(int id)
        {
            Atributo a;
            // Returns null when no attribute with that ID is stored.
            return Attrs.TryGetValue(id, out a) ? a : null;
        }

        public string Titulo()
        {
            // For example, Numero 1, an empty Modelo, Tipo "SSD", letters "C:" and "D:", EsUsb
            // true and no Capacidad give "Disco 1: desconocido (SSD, C: D:, USB)".
            var t = (Numero.HasValue ? "Disco " + Numero.Value + ": " : "Disco: ") + (Modelo.Length > 0 ? Modelo : "desconocido");
            var partes = new List<string>();
            partes.Add(Tipo == "?" ? "tipo desconocido" : Tipo);
            if (Capacidad.HasValue) partes.Add(F.Bytes(Capacidad.Value));
            if (Letras.Count > 0) partes.Add(string.Join(" ", Letras.ToArray()));
            if (EsUsb) partes.Add("USB");
            return t + " (" + string.Join(", ", partes.ToArray()) + ")";
        }
    }
    #endregion
}
