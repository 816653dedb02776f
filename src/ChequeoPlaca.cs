/*
 * Builds the motherboard section: supply rails, CMOS battery, VRM and chipset temperatures, fans,
 * and unexpected shutdowns. Voltaje scores each rail by its worst deviation from nominal across
 * the idle reading and the load minimum and maximum, and shows implausible deviations as info
 * instead of scoring them. Temperatures take the higher of the idle and load values, the CPU fan
 * state uses the lower of the idle and load speeds, and shutdowns merge two event log counts.
 */
using System;
using System.Collections.Generic;

namespace SaludPC
{
    public static class ChequeoPlaca
    {
        /// <summary>
        /// Reports one rail as a percentage deviation from its nominal voltage. cargaMax may be
        /// null, as it is for the 5 V and 3.3 V rails.
        /// </summary>
        private static void Voltaje(Contexto c, string nombre, double nominal,
            double? reposo, double? cargaMin, double? cargaMax)
        {
            Reporte R = c.R;
            // With neither an idle reading nor a load minimum the rail is unavailable. Passing
            // this check also guarantees that cargaMin has a value whenever reposo is null.
            if (!reposo.HasValue && !cargaMin.HasValue)
            { R.NoDisp(nombre, c.MotivoSinSensor, "volt_desviacion_pct", "%"); return; }

            // peor keeps whichever reading is farthest from nominal. For the 12 V rail with idle
            // 12.10 and load 11.60–12.20, it ends at 11.60, a deviation of 3.3%.
            double peor = reposo ?? cargaMin.Value;
            foreach (double? x in new double?[] { reposo, cargaMin, cargaMax })
                if (x.HasValue && Math.Abs(x.Value - nominal) > Math.Abs(peor - nominal)) peor = x.Value;

            // The deviation is relative to nominal, so 3.3 V read as 2.2 V is 33.3% and is shown
            // as unreliable rather than scored.
            double desv = Math.Abs(peor - nominal) / nominal * 100.0;
            string valor = F.N(peor, 2) + " V";
            string det = "Nominal " + F.N(nominal, 2) + " V · desviación " + F.N(desv, 1) + "%" +
                         (cargaMin.HasValue ? " · en carga " + F.N(cargaMin.Value, 2) + "–" + F.N(cargaMax ?? cargaMin.Value, 2) + " V" : "");

            // Desviaciones enormes (>30%) son casi siempre un sensor mal calibrado, no una fuente dañada
            if (desv > 30)
            { R.Info(nombre, valor, "Lectura no confiable: el sensor de esta placa no está calibrado para este riel. " + det); return; }

            // MedirTexto returns the row, so its Detalle can be extended after scoring. Only
            // critical rows get the multimeter advice.
            var r = R.MedirTexto(nombre, "volt_desviacion_pct", desv, valor, "% de desviación", det);
            if (r.Estado == Estado.Critico)
                r.Detalle += " · Los sensores de la placa tienen margen de error: confirma con un multímetro antes de cambiar la fuente.";
        }

        public static void Ejecutar(Contexto c)
        {
            Reporte R = c.R;
            R.Seccion("Placa madre, energía y ventiladores");
            Medidas reposo = c.Reposo;
            ResultadoCarga carga = c.Carga;

            // The laptop note appears only when every idle board sensor is empty and the fan list
            // is empty too.
            if (reposo.V12 == null && reposo.V5 == null && reposo.V33 == null && reposo.VBat == null
                && reposo.Vrm == null && reposo.Chipset == null && reposo.Ventiladores.Count == 0
                && c.EsLaptop)
                R.Nota("En portátiles casi nunca hay sensores de voltaje de la placa; es normal que salgan como no disponibles.");

            Voltaje(c, "Riel +12 V", 12.0, reposo.V12, carga.V12Min, carga.V12Max);
            Voltaje(c, "Riel +5 V", 5.0, reposo.V5, carga.V5Min, null);
            Voltaje(c, "Riel +3.3 V", 3.3, reposo.V33, carga.V33Min, null);

            if (reposo.VBat.HasValue)
            {
                // A VBAT reading outside 1.0–3.6 V is shown as unreliable and not scored.
                if (reposo.VBat.Value < 1.0 || reposo.VBat.Value > 3.6)
                    R.Info("Batería CMOS (VBAT)", F.N(reposo.VBat.Value, 2) + " V", "Lectura no confiable en esta placa.");
                else
                    R.Medir("Batería CMOS (VBAT)", "vbat", reposo.VBat, " V", 2,
                        "Si está baja, el equipo pierde la hora o la configuración del BIOS (pila CR2032)");
            }
            else R.NoDisp("Batería CMOS (VBAT)", c.MotivoSinSensor, "vbat", " V");

            // Idle and load values are combined with Est.Max2. The detail says load maximum
            // whenever any load VRM value exists.
            double? vrm = Est.Max2(reposo.Vrm, carga.VrmMax);
            if (vrm.HasValue) R.Medir("Temperatura VRM", "vrm_temp", vrm, " °C", 0, carga.VrmMax.HasValue ? "Máximo durante la prueba de carga" : "En reposo");
            else R.NoDisp("Temperatura VRM", c.MotivoSinSensor, "vrm_temp", " °C");

            double? chip = Est.Max2(reposo.Chipset, carga.ChipsetMax);
            if (chip.HasValue) R.Medir("Temperatura del chipset", "chipset_temp", chip, " °C");
            else R.NoDisp("Temperatura del chipset", c.MotivoSinSensor, "chipset_temp", " °C");

            // Ventiladores
            if (reposo.CpuFan.HasValue)
            {
                // The lower of the idle speed and the load minimum decides the state, yet the Ok
                // row displays the idle speed.
                double menor = carga.CpuFanMin.HasValue ? Math.Min(reposo.CpuFan.Value, carga.CpuFanMin.Value) : reposo.CpuFan.Value;
                if (menor <= 0)
                    R.Agregar("Ventilador de CPU", "0 RPM", Estado.Critico, "\U0001F7E2 gira · \U0001F534 0 RPM",
                        "El conector " + reposo.CpuFanNombre + " marca 0 RPM. Si usas enfriamiento líquido o el ventilador está en otro conector, puedes ignorarlo.");
                else R.Agregar("Ventilador de CPU", F.N(reposo.CpuFan.Value, 0) + " RPM", Estado.Ok,
                    "\U0001F7E2 gira · \U0001F534 0 RPM",
                    carga.CpuFanMin.HasValue ? "Mínimo en carga: " + F.N(carga.CpuFanMin.Value, 0) + " RPM" : "");
            }
            else R.NoDisp("Ventilador de CPU", c.EsLaptop ? "Los portátiles casi nunca exponen el ventilador" : c.MotivoSinSensor);

            List<string> otros = new List<string>();
            foreach (KeyValuePair<string, double> kv in reposo.Ventiladores) otros.Add(kv.Key + ": " + F.N(kv.Value, 0) + " RPM");
            // Lists every named fan with its idle speed and assigns no state.
            if (otros.Count > 0) R.Info("Todos los ventiladores", otros.Count.ToString(), string.Join(" · ", otros.ToArray()));

            // Apagados inesperados (Kernel-Power 41 + reinicio inesperado 6008)
            int dias = c.DiasEventos;
            int? p41 = Eventos.Contar("System", new[] { "Microsoft-Windows-Kernel-Power" }, new[] { 41 }, dias);
            int? b6008 = Eventos.Contar("System", new[] { "EventLog" }, new[] { 6008 }, dias);
            // The two event counts are merged with Est.Max2 rather than added. The detail shows
            // each count, with ? for one that came back null.
            double? apagados = Est.Max2(p41, b6008);
            R.Medir("Apagados inesperados (últimos " + dias + " días)", "apagados_inesperados", apagados, "",
                0, "Kernel-Power 41: " + (p41.HasValue ? p41.Value.ToString() : "?") + " · Evento 6008: " + (b6008.HasValue ? b6008.Value.ToString() : "?") +
                ". Frecuentes suelen apuntar a la fuente de poder, cortes de luz o sobrecalentamiento.");
        }
    }
}
