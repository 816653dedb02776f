/*
 * Measures processor health and reports it as a section of results. MedirReposo samples idle CPU
 * usage and run-queue length once per second for four seconds. Ejecutar takes idle usage and queue
 * length as separate arguments, matching the two values MedirReposo returns. From the idle and
 * load-test data in the Contexto, it reports temperatures, average clock as a percentage of base,
 * a throttling verdict built from both, Vcore, idle usage and per-core queue. It then counts WHEA
 * events from the System log over the context's day window. CalienteDiseno lets a critical load
 * temperature be softened for processors whose names match hot-running model patterns.
 */
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace SaludPC
{
    public static class ChequeoCpu
    {
        /// <summary>[%CPU, cola del sistema] con 4 muestras en reposo</summary>
        public static double?[] MedirReposo()
        {
            var aUso = new List<double?>();
            var aCola = new List<double?>();
            // The result of this first query is discarded; only the four readings taken after each
            // one-second pause are kept.
            Wmi.Consultar("root\\cimv2", "SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
            for (int i = 0; i < 4; i++)
            {
                Thread.Sleep(1000);
                var p = Wmi.Primero("root\\cimv2", "SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
                var q = Wmi.Primero("root\\cimv2", "SELECT ProcessorQueueLength FROM Win32_PerfFormattedData_PerfOS_System");
                aUso.Add(Wmi.D(p, "PercentProcessorTime"));
                aCola.Add(Wmi.D(q, "ProcessorQueueLength"));
            }
            // Index 0 is the median of the four usage readings, so a single spike does not
            // dominate it; index 1 is the mean of the four queue readings.
            return new[] { Est.Mediana(aUso), Est.Prom(aCola) };
        }

        /// <summary>
        /// Returns true when the name matches one of three model-name patterns, ignoring case; null
        /// or empty names return false. The first pattern needs a one-digit tier and then a
        /// four-digit model starting with 7 or 9, so tier 9 with model 7950 matches but model 5600
        /// does not. The second needs tier 3, 5, 7 or 9 and a five-digit model starting with 13 or
        /// 14, so 13700 matches but 12700 does not. The third matches the "Ultra" naming, with or
        /// without "(TM)".
        /// </summary>
        public static bool CalienteDiseno(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return false;
            if (Regex.IsMatch(nombre, @"Ryzen\s+\d\s+(PRO\s+)?[79]\d{3}", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(nombre, @"i[3579]-1[34]\d{3}", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(nombre, @"Core\(TM\)\s+Ultra|Core Ultra", RegexOptions.IgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Provider filter shared by the fatal (ID 18) and corrected (ID 19) WHEA counts below.
        /// </summary>
        private static readonly string[] WHEA = { "Microsoft-Windows-WHEA-Logger" };

        /// <summary>
        /// Adds the CPU rows in a fixed order. Most metrics fall back to NoDisp with a reason, so a
        /// missing sensor or a skipped load test still produces a row instead of silently dropping
        /// it.
        /// </summary>
        public static void Ejecutar(Contexto c, double? usoReposo, double? colaReposo)
        {
            var r = c.R;
            r.Seccion("Procesador (CPU)");

            var reposo = c.Reposo;
            var carga = c.Carga;

            // ---- temperatura ----
            string idTempCpu = c.EsLaptop ? "cpu_temp_reposo_laptop" : "cpu_temp_reposo";
            if (reposo.CpuTemp.HasValue)
            {
                r.Medir("Temperatura en reposo", idTempCpu, reposo.CpuTemp, " °C", 0, c.EsLaptop ? "Rango de portátil" : "");
            }
            else
            {
                r.NoDisp("Temperatura en reposo", c.MotivoSinSensor, idTempCpu, " °C");
            }

            if (carga.Hecha && carga.TempMax.HasValue)
            {
                var res = r.Medir("Temperatura en carga (máxima)", "cpu_temp_carga", carga.TempMax, " °C", 0,
                    "Prueba de " + carga.Segundos + " s con todos los núcleos" +
                    (carga.TempPromedio.HasValue ? " · promedio " + F.N(carga.TempPromedio.Value, 0) + " °C" : ""));
                // A critical load peak is downgraded to a warning only when the name matches
                // CalienteDiseno and the CPU spent less than half of the test at TjMax. The state
                // is changed on the object Medir returned, after Medir has already set it.
                if (res.Estado == Estado.Critico && CalienteDiseno(c.CpuNombre) && carga.FraccionEnTj < 0.5)
                {
                    res.Estado = Estado.Aviso;
                    res.Detalle += " · Este procesador está diseñado para llegar a 95–100 °C en carga total; lo preocupante sería el throttling constante.";
                }
            }
            else if (carga.Hecha)
            {
                r.NoDisp("Temperatura en carga (máxima)", c.MotivoSinSensor, "cpu_temp_carga", " °C");
            }
            else
            {
                r.NoDisp("Temperatura en carga (máxima)", "No se hizo la prueba de carga", "cpu_temp_carga", " °C");
            }

            // ---- frecuencia bajo carga ----
            double? pctBase = null;
            // CpuBaseMHz > 0 guards the division. For example, a 3600 MHz average on a 4000 MHz
            // base gives exactly 90%, which is not below the cutoff used for frecuenciaBaja.
            if (carga.Hecha && carga.ClockProm.HasValue && c.CpuBaseMHz > 0)
            {
                pctBase = carga.ClockProm.Value / c.CpuBaseMHz * 100.0;
                r.MedirTexto("Frecuencia promedio bajo carga", "cpu_frecuencia_carga_pct", pctBase.Value,
                    F.N(carga.ClockProm.Value, 0) + " MHz (" + F.N(pctBase.Value, 0) + "% de la base)", "% de la base",
                    "Frecuencia base: " + c.CpuBaseMHz + " MHz");
            }
            else
            {
                // The reason is the sensor explanation when the test ran, otherwise the
                // test-not-run message.
                r.NoDisp("Frecuencia promedio bajo carga", carga.Hecha ? c.MotivoSinSensor : "No se hizo la prueba de carga",
                    "cpu_frecuencia_carga_pct", "% de la base");
            }

            // ---- throttling térmico ----
            if (carga.Hecha && (carga.TempMax.HasValue || pctBase.HasValue))
            {
                bool frecuenciaBaja = pctBase.HasValue && pctBase.Value < 90;
                // When the distance to TjMax is known, only FraccionEnTj decides; an absolute peak
                // of 95 °C is the fallback sign only when that distance is unknown.
                bool tocaTjMax = carga.FraccionEnTj >= 0.5
                                 || (!carga.DistTjMin.HasValue && carga.TempMax.HasValue && carga.TempMax.Value >= 95);
                // casiTj is the weaker condition: any time spent at TjMax, or ending within the
                // cpu_margen_tjmax margin of it.
                bool casiTj = carga.FraccionEnTj > 0 || (carga.DistTjMin.HasValue && carga.DistTjMin.Value <= c.U.Num("cpu_margen_tjmax", 3));

                string umbrales = "🟢 No · 🟡 Ocasional · 🔴 Constante";
                // Order matters. The constant case needs both low clocks and TjMax contact, so it
                // is tested before either condition alone. Low clocks without heat fall through to
                // the separate "Frecuencia baja" warning.
                if (frecuenciaBaja && tocaTjMax)
                {
                    r.Agregar("Throttling térmico o de potencia", "Constante", Estado.Critico, umbrales,
                        "La CPU baja su frecuencia por temperatura. Revisa pasta térmica, disipador y polvo.");
                }
                else if (tocaTjMax || casiTj)
                {
                    r.Agregar("Throttling térmico o de potencia", "Ocasional", Estado.Aviso, umbrales,
                        "La CPU toca su límite térmico" + (carga.DistTjMin.HasValue ? " (quedó a " + F.N(carga.DistTjMin.Value, 0) + " °C del TjMax)" : "") + ".");
                }
                else if (frecuenciaBaja)
                {
                    r.Agregar("Throttling térmico o de potencia", "Frecuencia baja", Estado.Aviso, umbrales,
                        "Frecuencia por debajo de la base sin sobrecalentamiento: puede ser límite de potencia, plan de energía en ahorro o portátil sin cargador.");
                }
                else
                {
                    r.Agregar("Throttling térmico o de potencia", "No", Estado.Ok, umbrales, "");
                }
            }
            else
            {
                r.NoDisp("Throttling térmico o de potencia", carga.Hecha ? c.MotivoSinSensor : "No se hizo la prueba de carga", null, null);
            }

            // ---- voltaje ----
            var vcore = Est.Max2(reposo.Vcore, carga.VcoreMax);
            if (vcore.HasValue)
            {
                r.Medir("Voltaje Vcore (máximo observado)", "cpu_vcore", vcore, " V", 3, "");
            }
            else
            {
                r.NoDisp("Voltaje Vcore (máximo observado)", c.MotivoSinSensor, "cpu_vcore", " V");
            }

            // ---- uso en reposo y cola ----
            r.Medir("Uso en reposo", "cpu_uso_reposo", usoReposo, "%", 0,
                "Un uso alto sin programas abiertos suele indicar un proceso colgado o malware");
            // The queue is divided by the core count; with zero cores or no queue reading it stays
            // null. For example, a queue of 6 on 8 cores gives 0.75.
            double? colaPorNucleo = colaReposo.HasValue && c.CpuNucleos > 0 ? colaReposo.Value / c.CpuNucleos : (double?)null;
            r.Medir("Cola del procesador (por núcleo)", "cpu_cola_por_nucleo", colaPorNucleo, "", 2,
                colaReposo.HasValue ? "Cola total: " + F.N(colaReposo.Value, 1) : "");

            if (carga.Hecha && carga.UsoProm.HasValue)
            {
                r.Info("Uso durante la prueba de carga", F.N(carga.UsoProm.Value, 0) + "%", "Debe acercarse a 100%");
            }

            // ---- WHEA ----
            int dias = c.DiasEventos;
            // A null count means that query could not be read, which is different from zero
            // events.
            int? fatales = Eventos.Contar("System", WHEA, new[] { 18 }, dias, null);
            int? corregidos = Eventos.Contar("System", WHEA, new[] { 19 }, dias, null);
            if (!fatales.HasValue && !corregidos.HasValue)
            {
                r.NoDisp("Errores de hardware WHEA (últimos " + dias + " días)", "No se pudo leer el registro de Sistema", "whea_corregidos", "");
            }
            else if (fatales.HasValue && fatales.Value > 0)
            {
                r.Agregar("Errores de hardware WHEA (últimos " + dias + " días)",
                    fatales.Value + " fatales, " + (corregidos ?? 0) + " corregidos",
                    Estado.Critico, "🟢 0 · 🟡 1–2 corregidos · 🔴 fatales o repetidos",
                    "WHEA ID 18: error de hardware no corregido (CPU, PCIe o memoria). Revisa el Visor de eventos para ver el componente.");
            }
            else
            {
                // Reached when there are no fatal events, or when the fatal query failed but the
                // corrected one worked; a missing corrected count is then reported as 0.
                r.Medir("Errores de hardware WHEA corregidos (últimos " + dias + " días)", "whea_corregidos", corregidos ?? 0, "", 0,
                    "WHEA ID 19 (CPU, caché o bus PCIe)");
            }
        }
    }
}
