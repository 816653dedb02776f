using System;
using System.Collections.Generic;
using System.IO;
using LibreHardwareMonitor.Hardware;

namespace SaludPC
{
    /// <summary>
    /// Envoltura de LibreHardwareMonitorLib. Mantiene abierto el motor de sensores y
    /// expone la lectura cruda con la unidad real de cada sensor. No asume nombres.
    /// </summary>
    public class Sensores : IDisposable
    {
        private object pc;
        /// <summary>
        /// Set only after the bridge opened without throwing. While false, Leer and Hardware return
        /// empty lists and PruebaCarga returns an unrun result.
        /// </summary>
        public bool Abierto;
        public string Error;

        public void Abrir()
        {
            try
            {
                pc = PuenteLhm.Abrir();
                Abierto = true;
            }
            catch (Exception ex)
            {
                // Assembly load errors get a message naming the sensor library. Any other error
                // keeps its own message.
                Error = (ex is FileNotFoundException || ex is FileLoadException || ex is BadImageFormatException)
                    ? "No carga la librería de sensores LibreHardwareMonitorLib (" + ex.Message + ")"
                    : ex.Message;
                Log.Error("Abrir sensores", ex);
            }
        }

        public List<Lectura> Leer()
        {
            var l = new List<Lectura>();
            if (!Abierto) return l;
            // Bridge exceptions are logged. The list keeps any readings added before the failure.
            try { PuenteLhm.Leer(pc, l); }
            catch (Exception ex) { Log.Error("Leer sensores", ex); }
            return l;
        }

        public List<string> Hardware()
        {
            var r = new List<string>();
            if (!Abierto) return r;
            try { PuenteLhm.Hardware(pc, r); }
            catch (Exception ex) { Log.Error("Hardware detectado", ex); }
            return r;
        }

        public Medidas Reposo(int muestras, int esperaMs)
        {
            var lst = new List<Medidas>();
            // This first reading is discarded and does not enter the samples.
            Leer(); // lectura de calentamiento tras abrir el motor de sensores
            for (int i = 0; i < muestras; i++)
            {
                System.Threading.Thread.Sleep(esperaMs);
                lst.Add(Medidas.De(Leer()));
            }
            return Medidas.Combinar(lst);
        }

        // ---------------- Prueba de carga del CPU ----------------

        private static volatile bool detener;

        /// <summary>
        /// Burns one core until detener is set. Resetting x on NaN or infinity keeps the loop from
        /// settling into a trivial value.
        /// </summary>
        private static void Quemar()
        {
            double x = 1.0001;
            while (!detener)
            {
                for (int j = 0; j < 200000; j++)
                {
                    x = Math.Sqrt(x * 1.000001 + j) * Math.Sin(x) + Math.Cos(j * 0.001);
                    if (double.IsNaN(x) || double.IsInfinity(x)) x = 1.0001;
                }
            }
        }

        /// <summary>
        /// Carga todos los núcleos durante N segundos mientras se muestrean los sensores
        /// (~2 s por muestra). La duración fija hace comparables los resultados entre
        /// usuarios: la temperatura de un procesador en carga estabiliza en ese lapso.
        /// </summary>
        public ResultadoCarga PruebaCarga(int segundos)
        {
            var r = new ResultadoCarga { Segundos = segundos };
            if (!Abierto) return r;

            // Cleared before starting threads; otherwise, after an earlier run, the new threads
            // would exit at once.
            detener = false;
            var hilos = new List<System.Threading.Thread>();
            // One thread per logical processor, so every core is loaded.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                var t = new System.Threading.Thread(Quemar);
                t.IsBackground = true;
                t.Priority = System.Threading.ThreadPriority.Normal;
                hilos.Add(t);
                t.Start();
            }

            DateTime inicio = DateTime.Now;
            try
            {
                // Elapsed time is checked before each 2 s sleep, so the last sample can land past
                // segundos. For example, 60 s gives about 30 samples.
                while ((DateTime.Now - inicio).TotalSeconds < segundos)
                {
                    System.Threading.Thread.Sleep(2000);
                    double pasado = (DateTime.Now - inicio).TotalSeconds;
                    Medidas m = Medidas.De(Leer());
                    r.Muestras.Add(m);
                    Consola.Progreso(pasado, segundos, m.CpuTemp);
                }
            }
            finally
            {
                // In finally so the burner threads stop even if a reading throws. Each Join waits
                // at most 3 s, and background threads never keep the process alive.
                detener = true;
                foreach (var t in hilos) t.Join(3000);
                Console.WriteLine();
            }

            r.Hecha = r.Muestras.Count > 0;
            var M = r.Muestras;
            // Se descartan las primeras muestras: arrancar los hilos mueve el valor de
            // Vcore -el del procesador-, y determina la regla por la que fluctúa bajo
            // carga. El promedio sale de las muestras ya estabilizadas; el máximo, en
            // cambio, es de todas las muestras (la prueba).
            var estables = new List<Medidas>();
            for (int i = 0; i < M.Count; i++)
                if (i >= 5 || M.Count < 8) estables.Add(M[i]);

            r.TempMax = Est.Max(Medidas.Sel(M, m => m.CpuTemp));
            r.TempPromedio = Est.Prom(Medidas.Sel(estables, m => m.CpuTemp));
            r.ClockProm = Est.Prom(Medidas.Sel(estables, m => m.CpuClock));
            r.DistTjMin = Est.Min(Medidas.Sel(M, m => m.CpuDistTj));
            r.VcoreMax = Est.Max(Medidas.Sel(M, m => m.Vcore));
            r.V12Min = Est.Min(Medidas.Sel(M, m => m.V12));
            r.V12Max = Est.Max(Medidas.Sel(M, m => m.V12));
            r.V5Min = Est.Min(Medidas.Sel(M, m => m.V5));
            r.V33Min = Est.Min(Medidas.Sel(M, m => m.V33));
            r.VrmMax = Est.Max(Medidas.Sel(M, m => m.Vrm));
            r.ChipsetMax = Est.Max(Medidas.Sel(M, m => m.Chipset));
            r.CpuFanMin = Est.Min(Medidas.Sel(estables, m => m.CpuFan));
            r.DimmMax = Est.Max(Medidas.Sel(M, m => m.DimmTemp));
            r.UsoProm = Est.Prom(Medidas.Sel(estables, m => m.CpuUso));

            int enTj = 0, conTj = 0;
            foreach (var m in estables)
                if (m.CpuDistTj.HasValue) { conTj++; if (m.CpuDistTj.Value <= 2.0) enTj++; }
            r.FraccionEnTj = conTj == 0 ? 0 : (double)enTj / conTj;

            return r;
        }

        public void Dispose()
        {
            // Errors while closing are ignored so Dispose never throws.
            try { if (pc != null) PuenteLhm.Cerrar(pc); }
            catch { }
        }
    }
}
