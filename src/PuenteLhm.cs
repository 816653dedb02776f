using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using LibreHardwareMonitor.Hardware;

namespace SaludPC
{
    /// <summary>
    /// Puente hacia la librería de sensores LibreHardwareMonitorLib.
    ///
    /// Va en un tipo PROPIO, separado de Sensores, para que el cargador de tipos
    /// NO resuelva el ensamblado LibreHardwareMonitorLib al cargar Sensores en
    /// tiempo de ejecución. Si Sensores mencionara ese tipo en su cuerpo, .NET podría
    /// resolverlo durante la compilación JIT de Sensores y lanzar
    /// TypeLoadException -aunque el uso esté protegido por try/catch. Aquí,
    /// Sensores sólo ve el object, y la resolución ocurre al entrar a este método.
    /// </summary>
    internal static class PuenteLhm
    {
        /// <summary>
        /// NoInlining keeps this body out of callers, so LibreHardwareMonitorLib is resolved only
        /// when this method runs, inside the caller's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object Abrir()
        {
            var pc = new Computer()
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true, // sube Vcore +12/12VSB/+5/3.3VSB
                IsControllerEnabled = true,
            };
            // Batería (IsBatteryEnabled depende de la versión de la librería).
            try
            {
                // Looked up by name so this compiles and runs whether or not the library has the
                // property. A missing or read-only property is skipped.
                PropertyInfo p = pc.GetType().GetProperty("IsBatteryEnabled");
                if (p != null && p.CanWrite) p.SetValue(pc, true, null);
            }
            catch (Exception ex) { Log.Error("Sensores IsBatteryEnabled", ex); }
            // If Open throws, the exception reaches Sensores.Abrir, which logs it and leaves
            // Abierto false.
            pc.Open();
            return pc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Leer(object computadora, List<Lectura> l)
        {
            foreach (IHardware h in ((Computer)computadora).Hardware)
                Recorrer(h, l);
        }

        /// <summary>
        /// Recursive walk: each hardware is updated before its sensors are read, then its
        /// sub-hardware is visited the same way.
        /// </summary>
        private static void Recorrer(IHardware hw, List<Lectura> l)
        {
            // A failed Update is logged, and the sensors are still read with whatever values they
            // hold.
            try { hw.Update(); } catch (Exception ex) { Log.Error("Update " + hw.Name, ex); }
            foreach (ISensor s in hw.Sensors)
            {
                // Sensors with no value, NaN or infinity are dropped, so averages and extremes
                // only see real numbers.
                if (!s.Value.HasValue) continue;
                float v = s.Value.Value;
                if (float.IsNaN(v) || float.IsInfinity(v)) continue;
                l.Add(new Lectura
                {
                    TipoHw = hw.HardwareType.ToString(),
                    Hw = hw.Name,
                    Tipo = s.SensorType.ToString(),
                    Nombre = s.Name,
                    Valor = v,
                });
            }
            foreach (IHardware sub in hw.SubHardware)
                Recorrer(sub, l);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hardware(object computadora, List<string> r)
        {
            foreach (IHardware h in ((Computer)computadora).Hardware)
                r.Add(h.HardwareType.ToString() + ": " + h.Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Cerrar(object computadora)
        {
            ((Computer)computadora).Close();
        }
    }
}
