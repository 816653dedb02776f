/*
 * Turns a flat list of hardware sensor readings into one snapshot of named health values, and
 * merges several snapshots into one. De scans the readings once per metric. It picks a sensor by
 * exact name in a preference order or, failing that, reduces a filtered set of readings through
 * Est, and it groups GPU readings by hardware name. Combinar takes the median of each field across
 * snapshots (the maximum for Vcore) and rebuilds the GPU list by position from the last snapshot,
 * with Sel pulling one field out of every snapshot. ResultadoCarga only holds aggregate figures
 * and the samples behind them.
 */
using System;
using System.Collections.Generic;

namespace SaludPC
{
    /// <summary>Una lectura plana de un sensor de LibreHardwareMonitor.</summary>
    public class Lectura
    {
        public string TipoHw;   // Cpu, Motherboard, SuperIO, Gpu, Memory, Battery
        public string Hw;        // nombre del hardware
        public string Tipo;      // Temperature, Voltage, Fan, Clock, Load
        public string Nombre;
        public double Valor;
    }

    /// <summary>
    /// One GPU, keyed by its hardware name; each reading field stays null until a matching sensor
    /// is seen.
    /// </summary>
    public class GpuMedida
    {
        public string Nombre;
        public string Tipo;
        public double? Temp, Hotspot, Memoria, Uso, Fan;
        public bool TieneFan;
    }

    /// <summary>
    /// Fotografia de todos los sensores relevantes, mapeada por nombre conocido.
    /// Durante una muestra se combinan varias fotografias para no fijarse en
    /// un valor suelto.
    /// </summary>
    public class Medidas
    {
        /// <summary>
        /// Null means no sensor matched or the value fell outside its accepted range; each field is
        /// resolved independently of the others.
        /// </summary>
        public double? CpuTemp, CpuDistTj, CpuClock, CpuUso;
        public double? Vcore, V12, V5, V33, VBat;
        public double? Vrm, Chipset, CpuFan, DimmTemp, BateriaTemp;
        public string CpuFanNombre;
        /// <summary>
        /// One entry per GPU hardware, in the order its first reading appears.
        /// </summary>
        public List<GpuMedida> Gpus = new List<GpuMedida>();
        /// <summary>
        /// Every board, controller and cooler fan reading as name and value, in reading order,
        /// including duplicates and zero speeds.
        /// </summary>
        public List<KeyValuePair<string, double>> Ventiladores = new List<KeyValuePair<string, double>>();

        /// <summary>
        /// Case-insensitive substring test; a null string gives false, so name filters need no
        /// separate null check.
        /// </summary>
        private static bool Tiene(string s, string sub)
        {
            return s != null && s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefix match on the hardware type lets "Gpu" catch every type that begins with it, while
        /// the sensor type must match exactly and case-sensitively.
        /// </summary>
        private static bool EsTipo(Lectura l, string tipoHwPrefijo, string tipoSensor)
        {
            return l.TipoHw.StartsWith(tipoHwPrefijo, StringComparison.OrdinalIgnoreCase) && l.Tipo == tipoSensor;
        }

        /// <summary>Busca un sensor por nombre exacto entre las lecturas de un tipo de hardware.</summary>
        private static double? Exacto(List<Lectura> ls, string tipoHwPrefijo, string tipoSensor, string nombre)
        {
            // Returns the first match in list order, so when two hardware entries carry the same
            // sensor name the earlier one wins; null when none matches.
            foreach (Lectura l in ls)
                if (EsTipo(l, tipoHwPrefijo, tipoSensor) &&
                    string.Equals(l.Nombre, nombre, StringComparison.OrdinalIgnoreCase))
                    return l.Valor;
            return null;
        }

        /// <summary>
        /// Builds one snapshot from a single pass's readings; each block below is independent and
        /// walks the whole list again.
        /// </summary>
        public static Medidas De(List<Lectura> ls)
        {
            Medidas m = new Medidas();

            // --- CPU: la temperatura "de empaquetado" es la que se compara contra Tj.
            foreach (string cand in new string[] { "CPU Package", "Core (Tctl/Tdie)", "Core (Tctl)", "Core Max" })
            {
                // Candidates are tried in order and the first one present wins: with no "CPU
                // Package" but a "Core (Tctl/Tdie)" of 62, CpuTemp becomes 62.
                m.CpuTemp = Exacto(ls, "Cpu", "Temperature", cand);
                if (m.CpuTemp != null) break;
            }
            if (m.CpuTemp == null)
            {
                // Fallback: any CPU temperature except distance and limit sensors, kept only
                // inside (0, 130); readings 58, 71 and 140 leave 58 and 71 for Est.Max.
                List<double?> temps = new List<double?>();
                foreach (Lectura l in ls)
                    if (EsTipo(l, "Cpu", "Temperature") && !Tiene(l.Nombre, "Distance") &&
                        !Tiene(l.Nombre, "Limit") && l.Valor > 0 && l.Valor < 130)
                        temps.Add(l.Valor);
                m.CpuTemp = Est.Max(temps);
            }
            // The named candidates were taken without a range check, so this one applies to them
            // too; a preferred sensor reporting 0 ends as null, not 0.
            if (m.CpuTemp != null && (m.CpuTemp.Value <= 0 || m.CpuTemp.Value > 130)) m.CpuTemp = null;

            // Every distance-to-TjMax reading is gathered and handed to Est.Min, so one value
            // summarizes all cores.
            List<double?> dists = new List<double?>();
            foreach (Lectura l in ls)
                if (EsTipo(l, "Cpu", "Temperature") && Tiene(l.Nombre, "Distance to TjMax"))
                    dists.Add(l.Valor);
            m.CpuDistTj = Est.Min(dists);

            m.CpuClock = Exacto(ls, "Cpu", "Clock", "Cores (Average)");
            if (m.CpuClock == null)
            {
                // En un CPU hibrido promediar los P-Core y los E-Core mezcla sensores distintos.
                bool hayPCore = false;
                // A hybrid layout is detected by any clock whose name starts with "P-Core".
                foreach (Lectura l in ls)
                    if (EsTipo(l, "Cpu", "Clock") && l.Nombre.StartsWith("P-Core", StringComparison.OrdinalIgnoreCase)) hayPCore = true;
                List<double?> clocks = new List<double?>();
                // With P-Core #1 at 4800, P-Core #2 at 4700 and E-Core #1 at 3600, hayPCore is
                // set, the E-core is skipped and only 4800 and 4700 reach Est.Prom; bus and
                // effective clocks are always excluded, and values of 100 or less are dropped.
                foreach (Lectura l in ls)
                    if (EsTipo(l, "Cpu", "Clock") && !Tiene(l.Nombre, "Bus") &&
                        !Tiene(l.Nombre, "Effective") && Tiene(l.Nombre, "Core"))
                    {
                        if (hayPCore && !l.Nombre.StartsWith("P-Core", StringComparison.OrdinalIgnoreCase)) continue;
                        if (l.Valor > 100) clocks.Add(l.Valor);
                    }
                m.CpuClock = Est.Prom(clocks);
            }
            // Null when no "CPU Total" load sensor exists; there is no fallback.
            m.CpuUso = Exacto(ls, "Cpu", "Load", "CPU Total");

            // --- Voltajes.
            foreach (Lectura l in ls)
                if (EsTipo(l, "Cpu", "Voltage") &&
                    (string.Equals(l.Nombre, "CPU Core", StringComparison.OrdinalIgnoreCase) ||
                     l.Nombre.StartsWith("Core (SVI", StringComparison.OrdinalIgnoreCase)))
                { m.Vcore = l.Valor; break; }
            // The CPU's own core voltage, first in list order, takes priority; the super I/O
            // "Vcore" is read only when none was found.
            if (m.Vcore == null)
                m.Vcore = Exacto(ls, "SuperIO", "Voltage", "Vcore");
            // Anything outside 0.2–2.5 V is discarded, so a reported 0 leaves Vcore null.
            if (m.Vcore != null && (m.Vcore.Value < 0.2 || m.Vcore.Value > 2.5)) m.Vcore = null;

            // Rails come only from the super I/O chip by exact name; a board that labels them
            // differently leaves them null.
            m.V12 = Exacto(ls, "SuperIO", "Voltage", "+12V");
            m.V5 = Exacto(ls, "SuperIO", "Voltage", "+5V");
            m.V33 = Exacto(ls, "SuperIO", "Voltage", "+3.3V");
            m.VBat = Exacto(ls, "SuperIO", "Voltage", "CMOS Battery");
            // Two names are tried in turn for the CMOS battery voltage.
            if (m.VBat == null) m.VBat = Exacto(ls, "SuperIO", "Voltage", "VBat");

            // --- Temperaturas de placa (el super I/O puede venir bajo Motherboard o aparte).
            List<double?> vrms = new List<double?>(), chips = new List<double?>();
            // Temperatures from super I/O, motherboard or embedded controller entries within (0,
            // 150] are split by name. A name containing VRM or MOS goes to vrms even if it also
            // mentions the chipset, and names matching neither are ignored.
            foreach (Lectura l in ls)
            {
                if (!(EsTipo(l, "SuperIO", "Temperature") || EsTipo(l, "Motherboard", "Temperature") ||
                      EsTipo(l, "EmbeddedController", "Temperature")))
                    continue;
                if (l.Valor <= 0 || l.Valor > 150) continue;
                if (Tiene(l.Nombre, "VRM") || Tiene(l.Nombre, "MOS")) vrms.Add(l.Valor);
                else if (Tiene(l.Nombre, "PCH") || Tiene(l.Nombre, "Chipset")) chips.Add(l.Valor);
            }
            // Each group is reduced with Est.Max; nothing matched gives whatever Est.Max returns
            // for an empty list.
            m.Vrm = Est.Max(vrms);
            m.Chipset = Est.Max(chips);

            // --- Ventiladores.
            foreach (Lectura l in ls)
                if (EsTipo(l, "SuperIO", "Fan") || EsTipo(l, "Motherboard", "Fan") ||
                    EsTipo(l, "EmbeddedController", "Fan") || EsTipo(l, "Cooler", "Fan"))
                {
                    // Every fan is kept, but only the first name starting with "CPU Fan" sets
                    // CpuFan, so with "CPU Fan" and "CPU Fan 2" the one read first wins.
                    m.Ventiladores.Add(new KeyValuePair<string, double>(l.Nombre, l.Valor));
                    if (l.Nombre.StartsWith("CPU Fan", StringComparison.OrdinalIgnoreCase) && m.CpuFan == null)
                    { m.CpuFan = l.Valor; m.CpuFanNombre = l.Nombre; }
                }

            // --- DIMM y bateria.
            List<double?> dimm = new List<double?>();
            // Only DIMM-named memory temperatures inside (0, 130) count, reduced with Est.Max.
            foreach (Lectura l in ls)
                if (EsTipo(l, "Memory", "Temperature") && l.Nombre.StartsWith("DIMM", StringComparison.OrdinalIgnoreCase) &&
                    l.Valor > 0 && l.Valor < 130)
                    dimm.Add(l.Valor);
            m.DimmTemp = Est.Max(dimm);
            m.BateriaTemp = Exacto(ls, "Battery", "Temperature", "Battery Temperature");

            // --- GPUs discretas y/o integradas.
            Dictionary<string, GpuMedida> porHw = new Dictionary<string, GpuMedida>();
            // Each Gpu* reading first registers its hardware in porHw and Gpus, so a GPU is listed
            // even when all its readings are later skipped or unrecognized.
            foreach (Lectura l in ls)
            {
                if (!l.TipoHw.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)) continue;
                GpuMedida g;
                if (!porHw.TryGetValue(l.Hw, out g))
                {
                    g = new GpuMedida();
                    g.Nombre = l.Hw;
                    g.Tipo = l.TipoHw;
                    porHw[l.Hw] = g;
                    m.Gpus.Add(g);
                }
                if (l.Tipo == "Temperature")
                {
                    // An out-of-range temperature skips only this reading; the GPU entry already
                    // exists.
                    if (l.Valor <= 0 || l.Valor > 150) continue;
                    // Core temperature is overwritten by each later "GPU Core" match, while hot
                    // spot and memory fold every matching sensor together through Est.Max2.
                    if (string.Equals(l.Nombre, "GPU Core", StringComparison.OrdinalIgnoreCase)) g.Temp = l.Valor;
                    else if (l.Nombre.StartsWith("GPU Hot Spot", StringComparison.OrdinalIgnoreCase))
                        g.Hotspot = Est.Max2(g.Hotspot, l.Valor);
                    else if (string.Equals(l.Nombre, "GPU Memory Junction", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(l.Nombre, "GPU Memory", StringComparison.OrdinalIgnoreCase))
                        g.Memoria = Est.Max2(g.Memoria, l.Valor);
                }
                else if (l.Tipo == "Load")
                {
                    // The "GPU Core" and "D3D 3D" loads both feed Uso through Est.Max2.
                    if (string.Equals(l.Nombre, "GPU Core", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(l.Nombre, "D3D 3D", StringComparison.OrdinalIgnoreCase))
                        g.Uso = Est.Max2(g.Uso, l.Valor);
                }
                else if (l.Tipo == "Fan")
                {
                    // Any fan reading, even 0 RPM, marks the GPU as having a fan.
                    g.TieneFan = true;
                    g.Fan = Est.Max2(g.Fan, l.Valor);
                }
            }
            return m;
        }

        /// <summary>
        /// Resume varias fotografias en una sola: mediana para casi todo, y
        /// "maximo" para el Vcore (un pico breve de tension apunta a un
        /// problema real).
        /// </summary>
        public static Medidas Combinar(List<Medidas> l)
        {
            // An empty list yields an empty snapshot with no GPUs and an empty fan list.
            Medidas m = new Medidas();
            if (l.Count == 0) return m;
            // Each line gathers one field from every snapshot through Sel, nulls included, and
            // reduces it with Est.Mediana, or with Est.Max for Vcore.
            m.CpuTemp = Est.Mediana(Sel(l, delegate(Medidas x) { return x.CpuTemp; }));
            m.CpuDistTj = Est.Mediana(Sel(l, delegate(Medidas x) { return x.CpuDistTj; }));
            m.CpuClock = Est.Mediana(Sel(l, delegate(Medidas x) { return x.CpuClock; }));
            m.CpuUso = Est.Mediana(Sel(l, delegate(Medidas x) { return x.CpuUso; }));
            m.Vcore = Est.Max(Sel(l, delegate(Medidas x) { return x.Vcore; }));
            m.V12 = Est.Mediana(Sel(l, delegate(Medidas x) { return x.V12; }));
            m.V5 = Est.Mediana(Sel(l, delegate(Medidas x) { return x.V5; }));
            m.V33 = Est.Mediana(Sel(l, delegate(Medidas x) { return x.V33; }));
            m.VBat = Est.Mediana(Sel(l, delegate(Medidas x) { return x.VBat; }));
            m.Vrm = Est.Mediana(Sel(l, delegate(Medidas x) { return x.Vrm; }));
            m.Chipset = Est.Mediana(Sel(l, delegate(Medidas x) { return x.Chipset; }));
            m.CpuFan = Est.Mediana(Sel(l, delegate(Medidas x) { return x.CpuFan; }));
            m.DimmTemp = Est.Mediana(Sel(l, delegate(Medidas x) { return x.DimmTemp; }));
            m.BateriaTemp = Est.Mediana(Sel(l, delegate(Medidas x) { return x.BateriaTemp; }));

            // GPU: por posicion, asumiendo que el hardware se ve siempre igual.
            Medidas ultima = l[l.Count - 1];
            // The fan name, fan list and GPU set come from the last snapshot alone. Ventiladores
            // is assigned by reference, so the result and that snapshot share one list object.
            m.CpuFanNombre = ultima.CpuFanNombre;
            m.Ventiladores = ultima.Ventiladores;
            // GPUs are matched by index, not by name: GPU i of the result takes the median of GPU
            // i across all snapshots.
            for (int i = 0; i < ultima.Gpus.Count; i++)
            {
                GpuMedida g = new GpuMedida();
                g.Nombre = ultima.Gpus[i].Nombre;
                g.Tipo = ultima.Gpus[i].Tipo;
                g.TieneFan = ultima.Gpus[i].TieneFan;
                // idx bounds each lookup, so a snapshot with fewer GPUs contributes null for that
                // position instead of throwing.
                int idx = i;
                g.Temp = Est.Mediana(Sel(l, delegate(Medidas x) { return idx < x.Gpus.Count ? x.Gpus[idx].Temp : (double?)null; }));
                g.Hotspot = Est.Mediana(Sel(l, delegate(Medidas x) { return idx < x.Gpus.Count ? x.Gpus[idx].Hotspot : (double?)null; }));
                g.Memoria = Est.Mediana(Sel(l, delegate(Medidas x) { return idx < x.Gpus.Count ? x.Gpus[idx].Memoria : (double?)null; }));
                g.Uso = Est.Mediana(Sel(l, delegate(Medidas x) { return idx < x.Gpus.Count ? x.Gpus[idx].Uso : (double?)null; }));
                g.Fan = Est.Mediana(Sel(l, delegate(Medidas x) { return idx < x.Gpus.Count ? x.Gpus[idx].Fan : (double?)null; }));
                m.Gpus.Add(g);
            }
            return m;
        }

        /// <summary>
        /// Picks one nullable field from a snapshot.
        /// </summary>
        public delegate double? Selector(Medidas m);

        /// <summary>
        /// Returns one entry per snapshot in the same order, keeping nulls, so the reducer sees the
        /// full sample.
        /// </summary>
        public static List<double?> Sel(List<Medidas> l, Selector s)
        {
            List<double?> r = new List<double?>();
            foreach (Medidas m in l) r.Add(s(m));
            return r;
        }
    }

    /// <summary>Fotografia agregada de una prueba con carga.</summary>
    public class ResultadoCarga
    {
        public bool Hecha;
        public int Segundos;
        public double? TempMax, TempPromedio;
        public double? ClockProm;
        public double? DistTjMin;
        /// <summary>
        /// Unlike the nullable fields, FraccionEnTj is a plain double with no "not measured" state;
        /// it defaults to 0.
        /// </summary>
        public double FraccionEnTj;
        public double? VcoreMax, V12Min, V12Max, V5Min, V33Min;
        public double? VrmMax, ChipsetMax, CpuFanMin, DimmMax;
        public double? UsoProm;
        public List<Medidas> Muestras = new List<Medidas>();
    }
}
