/*
 * Reports memory health from several independent sources. Physical use comes from the operating
 * system totals. Committed memory against the commit limit and the paging rate come from
 * performance data. Error counts come from WHEA event 47 plus Memory Diagnostic results in the
 * System log. Module temperature comes from the idle and load readings in the Contexto, and speed,
 * module count and mixed modules come from the installed module list. Each block reads its own
 * source, so a failed source only affects its own rows.
 */
using System.Collections.Generic;
using System.Management;

namespace SaludPC
{
    public static class ChequeoRam
    {
        public static void Ejecutar(Contexto c)
        {
            var r = c.R;
            r.Seccion("Memoria RAM");

            var os = Wmi.Primero("root\\cimv2", "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            double? total = Wmi.D(os, "TotalVisibleMemorySize");
            double? libre = Wmi.D(os, "FreePhysicalMemory");
            if (total.HasValue && libre.HasValue && total.Value > 0)
            {
                // Win32_OperatingSystem reports both sizes in kilobytes, hence the * 1024 for the
                // byte display. For example, 16,777,216 KB total and 4,194,304 KB free give 75%;
                // the total > 0 check prevents a division by zero.
                double pct = (total.Value - libre.Value) / total.Value * 100.0;
                r.Medir("Uso de RAM", "ram_uso_pct", pct, "%", 0,
                    F.Bytes((total.Value - libre.Value) * 1024) + " de " + F.Bytes(total.Value * 1024));
            }
            else
            {
                r.NoDisp("Uso de RAM", "WMI no respondió", "ram_uso_pct", "%");
            }

            // memoria comprometida vs límite (indica falta de memoria física o de archivo de paginación)
            var mems = Wmi.Rendimiento("SELECT PercentCommittedBytesInUse, CommittedBytes, CommitLimit, PagesPersec FROM Win32_PerfFormattedData_PerfOS_Memory");
            // Only the first row is used. With no rows, m is null and is still passed to each
            // reading below.
            var m = mems.Count > 0 ? mems[0] : null;
            double? compPct = Wmi.D(m, "PercentCommittedBytesInUse");
            double? comp = Wmi.D(m, "CommittedBytes");
            double? lim = Wmi.D(m, "CommitLimit");
            r.Medir("Memoria comprometida vs límite", "ram_comprometida_pct", compPct, "%", 0,
                comp.HasValue && lim.HasValue ? F.Bytes(comp.Value) + " de " + F.Bytes(lim.Value) + " (RAM + archivo de paginación)" : "");
            r.Medir("Paginación (páginas/s)", "ram_paginas_seg", Wmi.D(m, "PagesPersec"), "", 0,
                "Valores altos sostenidos indican falta de RAM");

            // errores de memoria
            int dias = c.DiasEventos;
            int? whea47 = Eventos.Contar("System", new[] { "Microsoft-Windows-WHEA-Logger" }, new[] { 47 }, dias, null);
            var diag = Eventos.Leer("System", Eventos.XPath(new[] { "Microsoft-Windows-MemoryDiagnostics-Results" }, null, 0, null), 50, false);
            int diagErrores = 0;
            string ultimaDiag = null;
            if (diag != null)
            {
                foreach (var d in diag)
                {
                    // Levels 1 and 2 are the event log's Critical and Error levels, so each such
                    // diagnostic result counts as one error.
                    if (d.Nivel == 1 || d.Nivel == 2) diagErrores++;
                    // ultimaDiag keeps the first dated entry in the order Leer returns, tagged by
                    // whether that run had errors.
                    if (ultimaDiag == null && d.Fecha.HasValue)
                        ultimaDiag = F.Fecha(d.Fecha.Value) + (d.Nivel == 1 || d.Nivel == 2 ? " (con errores)" : " (sin errores)");
                }
            }
            // A row is produced if either source answered, and the unread one adds 0. For example,
            // 2 WHEA 47 events and 1 failed diagnostic give 3.
            if (whea47.HasValue || diag != null)
            {
                int err = (whea47 ?? 0) + diagErrores;
                r.Medir("Errores de memoria", "ram_errores", err, "", 0,
                    "WHEA 47 en " + dias + " días: " + (whea47 ?? 0) + " · Diagnóstico de memoria de Windows: " +
                    (ultimaDiag == null ? "nunca se ha ejecutado (mdsched.exe)" : "última prueba " + ultimaDiag));
            }
            else
            {
                r.NoDisp("Errores de memoria", "No se pudo leer el registro de Sistema", "ram_errores", "");
            }

            // temperatura de los módulos (sensores SPD)
            var tDimm = Est.Max2(c.Reposo.DimmTemp, c.Carga.DimmMax);
            if (tDimm.HasValue)
            {
                r.Medir("Temperatura de los módulos", "ram_temp", tDimm, " °C", 0, "Sensor SPD de los DIMM");
            }
            else
            {
                // The driver note is appended only when DriverSensores is false.
                r.NoDisp("Temperatura de los módulos",
                    "Solo módulos DDR4/DDR5 con sensor térmico" + (c.DriverSensores ? "" : " y con el driver PawnIO"),
                    "ram_temp", " °C");
            }

            // velocidad y módulos
            var mods = Wmi.Consultar("root\\cimv2", "SELECT * FROM Win32_PhysicalMemory");
            if (mods.Count > 0)
            {
                // Rated and configured speeds are taken from the first module only.
                double? vel = Wmi.D(mods[0], "Speed");
                double? velCfg = Wmi.D(mods[0], "ConfiguredClockSpeed");
                if (vel.HasValue && velCfg.HasValue && vel.Value > 0)
                {
                    // There is a 10% tolerance: with a rated 3200, a configured 2400 is below 2880
                    // and flagged, while a configured 3000 counts as nominal.
                    string est = velCfg.Value < vel.Value * 0.9
                        ? "Trabaja por debajo de su velocidad nominal: el perfil XMP/EXPO puede estar apagado en el BIOS (o el procesador limita la velocidad)."
                        : "Trabaja a su velocidad nominal.";
                    r.Info("Velocidad configurada vs nominal", velCfg.Value + " / " + vel.Value + " MT/s", est);
                }
                r.Info("Módulos instalados", mods.Count.ToString(), mods.Count == 1 ? "Un solo módulo: trabaja en canal sencillo, con menos rendimiento que en doble canal." : "");
                // Modules are keyed by manufacturer, part number, speed and capacity. Identical
                // modules collapse to one key, so more than one key means the set is mixed.
                var modelos = new HashSet<string>();
                foreach (var mod in mods)
                {
                    modelos.Add(Wmi.S(mod, "Manufacturer") + "|" + Wmi.S(mod, "PartNumber") + "|" + Wmi.S(mod, "Speed") + "|" + Wmi.S(mod, "Capacity"));
                }
                if (modelos.Count > 1)
                {
                    r.Info("Módulos mezclados", "Sí", "Hay módulos de distinta marca, modelo, capacidad o velocidad. Suele funcionar, pero puede causar inestabilidad.");
                }
            }
        }
    }
}
