/*
 * Builds the GPU section. It first adds a driver row for each PCI video controller found through
 * WMI. Then, for each GPU in the idle sensor sample, it reports temperature, hotspot, memory
 * temperature, the hotspot-to-core gap, idle usage and fan, combining idle values with peaks from
 * the load-test samples. It ends with a count of display driver reset events. GPUs are matched
 * between the idle sample and each load sample by list position, so both lists must keep the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SaludPC
{
    public static class ChequeoGpu
    {
        public static void Ejecutar(Contexto c)
        {
            Reporte R = c.R;
            R.Seccion("Tarjeta de video (GPU)");

            // Driver y antigüedad (WMI, sin PowerShell)
            foreach (ManagementBaseObject o in Wmi.Consultar("root\\cimv2",
                "SELECT Name, DriverVersion, DriverDate, PNPDeviceID, InfFilename FROM Win32_VideoController"))
            {
                string pnp = Wmi.S(o, "PNPDeviceID") ?? "";
                // Controllers whose PNP ID does not start with PCI are skipped without any row.
                if (!pnp.StartsWith("PCI", StringComparison.OrdinalIgnoreCase)) continue; // adaptadores virtuales
                string nom = Wmi.S(o, "Name") ?? "GPU";
                // display.inf is Windows' basic display driver, so it is flagged critical whatever
                // its date.
                if (string.Equals(Wmi.S(o, "InfFilename") ?? "", "display.inf", StringComparison.OrdinalIgnoreCase))
                    R.Agregar("Driver: " + nom, "Sin driver del fabricante", Estado.Critico,
                        "\U0001F7E2 <6 meses · \U0001F7E1 6–12 · \U0001F534 >12 o básico",
                        "Windows usa el Adaptador de pantalla básico: sin aceleración ni sensores. Instala el driver de NVIDIA, AMD o Intel.");
                else
                {
                    DateTime? fecha = Wmi.Fecha(o, "DriverDate");
                    if (fecha.HasValue)
                    {
                        // Age is converted to months at 30.44 days each, so a driver dated 365
                        // days ago gives about 12.0 months.
                        double meses = (DateTime.Now - fecha.Value).TotalDays / 30.44;
                        R.MedirTexto("Antigüedad del driver: " + nom, "gpu_driver_meses", meses,
                            F.N(meses, 0) + " meses", " meses",
                            "Versión " + Wmi.S(o, "DriverVersion") + " del " + F.Fecha(fecha.Value));
                    }
                    else R.NoDisp("Antigüedad del driver: " + nom, "El driver no informa su fecha", "gpu_driver_meses", " meses");
                }
            }

            // Sensores de GPU (muestra de reposo ya obtenida)
            Medidas reposo = c.Reposo;
            // With no GPU sensors, the reason shown depends on whether the sensor source c.S is
            // open, and the loop below then runs zero times.
            if (reposo.Gpus.Count == 0)
                R.NoDisp("Sensores de la GPU", c.S.Abierto ? "No se detectaron sensores de GPU (driver del fabricante ausente o GPU no compatible)" : c.MotivoSinSensor);

            for (int i = 0; i < reposo.Gpus.Count; i++)
            {
                GpuMedida g = reposo.Gpus[i];
                string et = " · " + g.Nombre;
                bool amd = g.Tipo == "GpuAmd";

                // Máximos en carga (usa los sensores que SÍ resolvieron en reposo)
                double? usoPico = null, tPico = null, hPico = null, mPico = null, fMin = null;
                // The loop walks a copy of Muestras, so changes to that list during the loop
                // cannot break the enumeration.
                foreach (Medidas m in new List<Medidas>(c.Carga.Muestras))
                {
                    // Load samples that list fewer GPUs than this index are skipped instead of
                    // throwing.
                    if (i >= m.Gpus.Count) continue;
                    GpuMedida gm = m.Gpus[i];
                    usoPico = Est.Max2(usoPico, gm.Uso);
                    // Peak usage comes from every sample, but temperatures and the minimum fan
                    // speed come only from samples at 70% usage or more. Without such a sample,
                    // tPico, hPico, mPico and fMin stay null.
                    if (gm.Uso.HasValue && gm.Uso.Value >= 70) // solo con carga real
                    {
                        tPico = Est.Max2(tPico, gm.Temp);
                        hPico = Est.Max2(hPico, gm.Hotspot);
                        mPico = Est.Max2(mPico, gm.Memoria);
                        fMin = Est.Min2(fMin, gm.Fan);
                    }
                }

                if (g.Temp.HasValue) R.Medir("Temperatura en reposo" + et, "gpu_temp_reposo", g.Temp, " °C");
                else R.NoDisp("Temperatura en reposo" + et, g.Tipo == "GpuIntel" ? "Las gráficas integradas Intel no suelen exponer temperatura" : "La GPU no reporta este sensor", "gpu_temp_reposo", " °C");
                if (tPico.HasValue) R.Medir("Temperatura del núcleo en carga" + et, "gpu_temp_carga", tPico, " °C", 0, "");
                else
                {
                    // Por diseño la prueba de carga solo estresa el PROCESADOR.
                    R.NoDisp("Temperatura del núcleo en carga" + et,
                        "La prueba incluida solo carga la CPU. Para medirla, abre un juego o benchmark antes " +
                        "de ejecutar NovaHealtPC con la prueba de carga.",
                        "gpu_temp_carga", " °C");
                }

                // Hotspot and memory use the higher of the idle reading and the load peak. AMD
                // cards are scored against their own key, gpu_hotspot_amd.
                double? pico = Est.Max2(g.Hotspot, hPico);
                string u = amd ? "gpu_hotspot_amd" : "gpu_hotspot";
                if (pico.HasValue) R.Medir("Hotspot / Junction" + et, u, pico, " °C", 0, amd ? "Rango AMD (tolera hasta 110 °C)" : "");
                else R.NoDisp("Hotspot / Junction" + et, "La GPU no reporta este sensor", u, " °C");

                double? mem = Est.Max2(g.Memoria, mPico);
                if (mem.HasValue) R.Medir("Temperatura de la memoria" + et, "gpu_mem_temp", mem, " °C", 0, "");
                else R.NoDisp("Temperatura de la memoria" + et, "Solo algunas GPU (p. ej. GDDR6X) la reportan", "gpu_mem_temp", " °C");

                // The gap prefers load values and falls back to idle ones, for example hotspot 95
                // °C and core 72 °C give 23 °C. It is only scored when a load core temperature
                // exists; otherwise it appears as info together with the expected range.
                double? nucleo = tPico ?? g.Temp, hs = hPico ?? g.Hotspot;
                if (nucleo.HasValue && hs.HasValue)
                {
                    double delta = hs.Value - nucleo.Value;
                    if (tPico.HasValue)
                        R.Medir("Diferencia hotspot − núcleo" + et, "gpu_delta_hotspot", delta, " °C", 0, "Más de 25 °C suele indicar pasta térmica seca o mal montaje");
                    else
                        R.Info("Diferencia hotspot − núcleo" + et, F.N(delta, 0) + " °C (en reposo)",
                            "Solo se evalúa con la GPU en carga. " + R.U.Rango("gpu_delta_hotspot", " °C"));
                }
                else R.NoDisp("Diferencia hotspot − núcleo" + et, "Faltan los sensores de hotspot o núcleo", "gpu_delta_hotspot", " °C");

                if (g.Uso.HasValue) R.Medir("Uso en reposo" + et, "gpu_uso_reposo", g.Uso, "%", 0, "Un uso alto sin nada abierto puede indicar un minero oculto");
                else R.NoDisp("Uso en reposo" + et, "La GPU no reporta este sensor", "gpu_uso_reposo", "%");

                // The fan is critical only when peak usage reached 70% and a zero reading occurred
                // among the busy samples. fMin comes only from those samples, so a 0 RPM fan at
                // idle stays informational.
                if (g.TieneFan)
                {
                    if (usoPico.HasValue && usoPico.Value >= 70 && fMin.HasValue && fMin.Value <= 0)
                        R.Agregar("Ventilador" + et, "0 RPM con la GPU en carga", Estado.Critico, "\U0001F7E2 gira bajo carga · \U0001F534 0 RPM bajo carga",
                            "El ventilador no gira aunque la GPU está trabajando.");
                    else R.Info("Ventilador" + et, g.Fan.HasValue ? F.N(g.Fan.Value, 0) + " RPM" : "—",
                        "0 RPM en reposo es normal en muchas tarjetas (modo semipasivo).");
                }
            }

            // Reinicios del driver de video
            int? reinicios = Eventos.Contar("System", new[] { "Display" }, new[] { 4101 }, c.DiasEventos);
            // Counts event 4101 from the Display source in the System log over the last
            // c.DiasEventos days.
            R.Medir("Reinicios del driver de video (últimos " + c.DiasEventos + " días)", "gpu_reinicios_driver", reinicios, "", 0,
                "Evento 4101: el driver dejó de responder y se recuperó");
        }
    }
}
