/*
 * Builds the battery section of the report. It reads design capacity, full-charge capacity and
 * cycle count from WMI and derives a health percentage from them. It takes the temperature from
 * the idle sample already in the context, classifies the current charging state, and then asks
 * powercfg to write Windows' own battery report into the reports folder. Rows go into the shared
 * Reporte c.R in the order the checks run. A machine without a battery gets a single info row and
 * nothing else.
 */
using System;
using System.IO;
using System.Management;

namespace SaludPC
{
    public static class ChequeoBateria
    {
        public static void Ejecutar(Contexto c)
        {
            Reporte R = c.R;
            R.Seccion("Batería");

            if (!c.TieneBateria)
            {
                R.Info("Batería", "No tiene", "Equipo de escritorio o batería no detectada");
                return;
            }

            double? designed = null, full = null, ciclos = null;

            // Each of these three queries keeps only the first instance returned (the break), so
            // on a machine reporting several batteries one instance supplies each value.
            foreach (ManagementBaseObject o in Wmi.Consultar("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
            {
                designed = Wmi.D(o, "DesignedCapacity"); break;
            }
            foreach (ManagementBaseObject o in Wmi.Consultar("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
            {
                full = Wmi.D(o, "FullChargedCapacity"); break;
            }
            foreach (ManagementBaseObject o in Wmi.Consultar("root\\wmi", "SELECT CycleCount FROM BatteryCycleCount"))
            {
                ciclos = Wmi.D(o, "CycleCount"); break;
            }

            // Health is full-charge capacity over design capacity, for example 42000 of 50000 mWh
            // gives 84%. The scored value is clipped to 100, while the detail keeps the raw mWh
            // figures. A design capacity of zero would divide by zero, so it falls to the
            // unavailable branch.
            if (designed.HasValue && full.HasValue && designed.Value > 0)
            {
                double salud = (full.Value / designed.Value) * 100.0;
                R.Medir("Salud (capacidad plena / de diseño)", "bateria_salud_pct", Math.Min(salud, 100),
                    "%", 0, F.N(full.Value, 0) + " de " + F.N(designed.Value, 0) + " mWh");
            }
            else R.NoDisp("Salud (capacidad plena / de diseño)", "La batería no reporta su capacidad de diseño", "bateria_salud_pct", "%");

            // A cycle count of 0 is treated the same as a missing one, not as a reading.
            if (ciclos.HasValue && ciclos.Value > 0)
                R.Medir("Ciclos de carga", "bateria_ciclos", ciclos, "", 0, "Compara también con el número de ciclos nominal del fabricante");
            else R.NoDisp("Ciclos de carga", "La batería no lo reporta", "bateria_ciclos", "");

            double? temp = c.Reposo.BateriaTemp;
            if (temp.HasValue) R.Medir("Temperatura", "bateria_temp", temp, " °C");
            else R.NoDisp("Temperatura", "La mayoría de las baterías no la reportan a Windows", "bateria_temp", " °C");

            // Estado de carga
            ManagementBaseObject estado = Wmi.Primero("root\\wmi", "SELECT PowerOnline, Charging, Discharging FROM BatteryStatus");
            ManagementBaseObject cim = Wmi.Primero("root\\cimv2", "SELECT EstimatedChargeRemaining FROM Win32_Battery");
            bool? enLinea = Wmi.B(estado, "PowerOnline");
            bool? cargando = Wmi.B(estado, "Charging");
            double? pct = Wmi.D(cim, "EstimatedChargeRemaining");
            string s = pct.HasValue ? F.N(pct.Value, 0) + "%" : "";

            // Order decides the state. Running on battery is only informative. A charging flag
            // wins over the percentage. Plugged in and not charging is Ok at 95% or more, a
            // warning from 50%, and critical below 50% or when the percentage is unknown. For
            // example, 72% plugged in and not charging gives the warning.
            if (!enLinea.HasValue) R.NoDisp("Carga", "No se pudo leer el estado de la batería");
            else if (!enLinea.Value) R.Info("Carga", "Con batería " + s, "Conecta el cargador para comprobar que carga");
            else if (cargando == true) R.Agregar("Carga", "Cargando " + s, Estado.Ok, "\U0001F7E2 carga normal · \U0001F534 conectado, no cargando");
            else if (pct.HasValue && pct.Value >= 95) R.Agregar("Carga", "Completa " + s, Estado.Ok, "\U0001F7E2 carga normal · \U0001F534 conectado, no cargando");
            else if (pct.HasValue && pct.Value >= 50)
                R.Agregar("Carga", "Conectado, no cargando " + s, Estado.Aviso,
                    "\U0001F7E2 carga normal · \U0001F534 conectado, no cargando",
                    "Puede ser un modo de cuidado de batería que limita la carga (60–80%). Si no lo tienes activo, revisa cargador y batería.");
            else R.Agregar("Carga", "Conectado, no cargando " + s, Estado.Critico,
                "\U0001F7E2 carga normal · \U0001F534 conectado, no cargando",
                "Revisa el cargador, el conector y la batería.");

            // Reporte oficial de Windows: solo lo generamos, no lo parseamos
            try
            {
                // powercfg writes to DirReportes under the run's base name and gets a 60000 ms
                // limit. Success is judged by whether the file exists, not by the process result,
                // and any exception is only logged so the section still finishes.
                string ruta = Path.Combine(c.DirReportes, c.NombreBase + "_bateria.html");
                SalidaProceso res = Proc.Ejecutar("powercfg.exe", "/batteryreport /output \"" + ruta + "\"", 60000);
                if (File.Exists(ruta))
                {
                    c.R.Anexos.Add(Path.GetFileName(ruta));
                    R.Info("Reporte detallado de Windows", Path.GetFileName(ruta), "Generado con powercfg /batteryreport (historial de capacidad y uso)");
                }
                else if (res.Ejecutado) Log.Info("powercfg no generó el reporte: " + res.Texto);
            }
            catch (Exception ex) { Log.Error("powercfg", ex); }
        }
    }
}
