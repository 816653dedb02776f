/*
 * Runs a series of operating-system health checks on a Windows machine and records each result in
 * the report held by the context. Ejecutar goes through fixed blocks in order: reliability index,
 * blue screens, System log errors, faulty devices, stopped services, image integrity, last update,
 * pending reboot, support status, uptime, boot time, startup programs, temp size and activation.
 * Each block reads WMI, the event log, the registry, the file system or PowerShell, then emits a
 * measurement or a not-available entry. Settings and thresholds come from c.U, and the blue-screen
 * window comes from c.DiasEventos. Wlan reads Wi-Fi signal strength through the native WLAN API,
 * and nothing in this file calls it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace SaludPC
{

    /// <summary>
    /// Wraps the wlanapi.dll calls needed to read the current RSSI of each connected wireless
    /// interface. Every handle and buffer the API hands out is released inside Rssi before it
    /// returns.
    /// </summary>
    public static class Wlan
    {
        // WLAN_INTF_OPCODE_RSSI_CURRENT
        private const int OpcodeRssi = 0x10000102;
        /// <summary>
        /// Byte stride between consecutive interface entries in the list from WlanEnumInterfaces.
        /// Rssi adds it to a fixed 8-byte header offset to find entry i.
        /// </summary>
        private const int TamInfo = 532;

        [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint version, IntPtr reservado, out uint versionNegociada, out IntPtr handle);

        [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr handle, IntPtr reservado);

        [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr handle, IntPtr reservado, out IntPtr lista);

        [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr handle, ref Guid interfaz, int opcode, IntPtr reservado,
                                                     out int tamano, out IntPtr datos, IntPtr tipo);

        [System.Runtime.InteropServices.DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr p);

        // RSSI en dBm de cada tarjeta Wi-Fi conectada; lista vacía si no hay ninguna.
        public static List<int> Rssi()
        {
            // Any failure path returns this list as it stands, so callers get an empty or partial
            // list rather than an exception.
            var res = new List<int>();
            IntPtr h = IntPtr.Zero;
            try
            {
                // A nonzero return code means failure; the method returns early and the outer
                // finally still runs.
                if (WlanOpenHandle(2, IntPtr.Zero, out _, out h) != 0) return res;
                IntPtr lista;
                if (WlanEnumInterfaces(h, IntPtr.Zero, out lista) != 0) return res;
                try
                {
                    // The list starts with a 32-bit entry count, and entries begin 8 bytes in. So
                    // entry i sits at lista + 8 + i × 532; for example, i = 2 is at offset 1072.
                    int n = System.Runtime.InteropServices.Marshal.ReadInt32(lista, 0);
                    for (int i = 0; i < n; i++)
                    {
                        var info = new IntPtr(lista.ToInt64() + 8 + (long)i * TamInfo);
                        // The first 16 bytes of each entry are the interface GUID that
                        // WlanQueryInterface needs.
                        var bytes = new byte[16];
                        System.Runtime.InteropServices.Marshal.Copy(info, bytes, 0, 16);
                        var guid = new Guid(bytes);
                        int estado = System.Runtime.InteropServices.Marshal.ReadInt32(info, 528); // wlan_interface_state: 1 = conectado
                        // Disconnected interfaces are skipped without querying, so they add
                        // nothing to the result.
                        if (estado != 1) continue;
                        int tam;
                        IntPtr datos;
                        // The buffer returned by the query belongs to the API, so it is freed
                        // right after its first 32-bit value is read.
                        if (WlanQueryInterface(h, ref guid, OpcodeRssi, IntPtr.Zero, out tam, out datos, IntPtr.Zero) == 0 && datos != IntPtr.Zero)
                        {
                            int dbm = System.Runtime.InteropServices.Marshal.ReadInt32(datos);
                            WlanFreeMemory(datos);
                            // Only readings strictly between -120 and 0 are kept. For example, -67
                            // is added, while 0 and -120 are dropped.
                            if (dbm < 0 && dbm > -120) res.Add(dbm);
                        }
                    }
                }
                finally { WlanFreeMemory(lista); }
            }
            catch (DllNotFoundException) { /* el servicio WLAN está deshabilitado: el equipo no tiene Wi-Fi utilizable */ }
            catch (Exception ex) { Log.Error("Wi-Fi", ex); }
            finally { if (h != IntPtr.Zero) WlanCloseHandle(h, IntPtr.Zero); }
            // Values appear in interface enumeration order, one per connected interface that
            // passed the range check.
            return res;
        }
    }

    public static class ChequeoSistema
    {
        /// <summary>
        /// Each block adds its own report entry in the order written, and falls back to NoDisp when
        /// its source yields nothing usable.
        /// </summary>
        public static void Ejecutar(Contexto c)
        {
            var R = c.R;
            R.Seccion("Sistema operativo y estabilidad");

            int dias = c.DiasEventos;

            // ---------------------------------------------------------------- confiabilidad y pantallazos
            double? indice = null;
            // Holds the timestamp of the newest stability sample seen so far, so that only that
            // sample's index is reported.
            DateTime? indiceFecha = null;
            foreach (var f in Wmi.Consultar("root\\cimv2",
                                            "SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics"))
            {
                var t = Wmi.Fecha(f, "TimeGenerated");
                if (t == null) continue;
                // Rows are not assumed to be sorted, so each TimeGenerated is compared with the
                // newest so far. Rows without a date are skipped.
                if (indiceFecha == null || t.Value > indiceFecha.Value)
                {
                    indiceFecha = t;
                    indice = Wmi.D(f, "SystemStabilityIndex");
                }
            }
            if (indice != null)
                R.Medir("Índice de confiabilidad (1–10)", "confiabilidad", indice, "", 1,
                        "Monitor de confiabilidad de Windows (perfmon /rel)" + (indiceFecha != null ? " · " + F.Fecha(indiceFecha.Value) : ""));
            else
                R.NoDisp("Índice de confiabilidad (1–10)", "El Monitor de confiabilidad no tiene datos (la tarea RacTask puede estar desactivada)",
                         "confiabilidad", "");

            // bugchecks may be null. The detail text then shows "?" while the minidump count is
            // still reported.
            int? bugchecks = Eventos.Contar("System", new[] { "Microsoft-Windows-WER-SystemErrorReporting" }, new[] { 1001 }, dias, null);
            int minidumps = 0;
            try
            {
                // Counts .dmp files written within the same dias window. With dias = 7, a dump 3.5
                // days old counts and one 8 days old does not.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.dmp"))
                        if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays <= dias) minidumps++;
            }
            catch (Exception ex) { Log.Error("Minidump", ex); }
            // Both counts go to Est.Max2, and both also appear in the detail text so each source
            // stays visible.
            R.Medir("Pantallazos azules (últimos " + dias + " días)", "pantallazos_azules",
                    Est.Max2(bugchecks, minidumps), "", 0,
                    "Eventos BugCheck 1001: " + (bugchecks.HasValue ? bugchecks.Value.ToString() : "?") +
                    " · minidumps: " + minidumps + (minidumps > 0 ? " (en C:\\Windows\\Minidump; analízalos con WinDbg o BlueScreenView)" : ""));

            // ---------------------------------------------------------------- errores del registro de Sistema
            int diasE = (int)c.U.Num("dias_errores_sistema", 7);
            // Reads up to 5000 level 1 and level 2 events from the System log over diasE days. The
            // setting dias_errores_sistema supplies diasE, with 7 passed as its fallback.
            var eventos = Eventos.Leer("System", Eventos.XPath(null, null, diasE, new[] { 1, 2 }), 5000, false);
            if (eventos != null)
            {
                // DistributedCOM es ruido casi permanente: se excluye del recuento.
                var conteo = new Dictionary<string, int>();
                // Both total and criticos count only events that survive the DistributedCOM filter
                // below.
                int total = 0, criticos = 0;
                foreach (var e in eventos)
                {
                    string prov = e.Proveedor ?? "?";
                    if (prov.IndexOf("DistributedCOM", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    total++;
                    if (e.Nivel == 1) criticos++;
                    // The key joins provider and event ID, so one provider with two IDs yields two
                    // entries. For example, "Disk 7" seen three times shows as ×3.
                    string clave = prov + " " + e.Id;
                    conteo[clave] = conteo.ContainsKey(clave) ? conteo[clave] + 1 : 1;
                }
                var lista = new List<KeyValuePair<string, int>>(conteo);
                // Sorts by descending count. List.Sort is not stable, so the order of tied keys is
                // not fixed.
                lista.Sort((a, b) => b.Value.CompareTo(a.Value));
                var mas = new List<string>();
                // Only the five most frequent keys reach the detail text; total still counts every
                // kept event.
                for (int i = 0; i < lista.Count && i < 5; i++) mas.Add(lista[i].Key + " (×" + lista[i].Value + ")");
                R.Medir("Errores críticos y errores del registro de Sistema (últimos " + diasE + " días)", "errores_sistema", total, "", 0,
                        criticos + " críticos. " + (mas.Count > 0 ? "Más frecuentes: " + string.Join(", ", mas.ToArray()) : "") + " (se excluye DistributedCOM, que es ruido normal)");
            }
            else R.NoDisp("Errores del registro de Sistema", "No se pudo leer el registro", "errores_sistema", "");

            // ---------------------------------------------------------------- dispositivos con error
            var conError = new List<string>();
            // The WMI filter already drops devices reporting code 0. The loop then also drops
            // codes 22 and 45.
            foreach (var f in Wmi.Consultar("root\\cimv2", "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
            {
                // A null code passes the exclusion test and is listed with an empty code in the
                // text.
                var codigo = Wmi.D(f, "ConfigManagerErrorCode");
                if (codigo != null && (codigo == 22 || codigo == 45)) continue; // deshabilitado a mano o retirado: no es un fallo
                conError.Add((Wmi.S(f, "Name") ?? "Dispositivo desconocido") + " (código " + codigo + ")");
            }
            R.Medir("Dispositivos con error en el Administrador de dispositivos", "dispositivos_error",
                    conError.Count, "", 0, conError.Count > 0 ? string.Join(" · ", conError.ToArray()) : "");

            // ---------------------------------------------------------------- servicios automáticos detenidos
            var ignorar = c.U.Lista("servicios_ignorar");
            var detenidos = new List<string>();
            // Lists automatic services not currently running, then removes the cases below that
            // are expected to be stopped.
            foreach (var f in Wmi.Consultar("root\\cimv2", "SELECT * FROM Win32_Service WHERE StartMode = 'Auto' AND State <> 'Running'"))
            {
                string nombre = Wmi.S(f, "Name") ?? "";
                // Only an explicit true skips the service; a null or false DelayedAutoStart keeps
                // it.
                if (Wmi.B(f, "DelayedAutoStart") == true) continue;
                // A TriggerInfo subkey under the service's registry entry marks it as
                // trigger-started, so it is skipped.
                if (Reg.Existe(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\" + nombre + "\\TriggerInfo")) continue;
                bool skip = false;
                // Ignore entries match as case-insensitive prefixes. For example, an entry "edge"
                // would skip "edgeupdate".
                foreach (var i in ignorar) if (nombre.StartsWith(i, StringComparison.OrdinalIgnoreCase)) skip = true;
                if (skip) continue;
                // Los de servicio de plantilla (sufijo _hex) que no corren en este instante son instancias por usuario
                // que todavía no se han abierto en esta sesión: no es un fallo real.
                if (System.Text.RegularExpressions.Regex.IsMatch(nombre, "_[0-9A-Fa-f]+$")) continue;
                // The display name is preferred, with the internal name used when DisplayName is
                // missing.
                detenidos.Add(Wmi.S(f, "DisplayName") ?? nombre);
            }
            R.Medir("Servicios automáticos detenidos", "servicios_detenidos", detenidos.Count, "", 0,
                    (detenidos.Count > 0 ? string.Join(" · ", detenidos.ToArray()) + ". " : "") + "Se excluyen los de inicio retrasado y por desencadenador, que se detienen solos.");

            // ---------------------------------------------------------------- integridad, actualizaciones y otros
            var dism = Proc.PowerShell("(Repair-WindowsImage -Online -CheckHealth).ImageHealthState", 180000);
            // Only the trimmed text of the PowerShell output is tested. Agotado decides the
            // wording when nothing matches.
            string est = dism.Texto.Trim();
            // Test order matters: "NonRepairable" contains "Repairable", so it must be checked
            // first. Otherwise an unrepairable image would be shown as repairable.
            if (est.IndexOf("Healthy", StringComparison.OrdinalIgnoreCase) >= 0)
                R.Agregar("Integridad del sistema (DISM /CheckHealth)", "Sin daño", Estado.Ok, "🟢 sin daño · 🟡 reparable · 🔴 dañado", "");
            else if (est.IndexOf("NonRepairable", StringComparison.OrdinalIgnoreCase) >= 0)
                R.Agregar("Integridad del sistema (DISM /CheckHealth)", "Dañado, no reparable", Estado.Critico,
                          "🟢 sin daño · 🟡 reparable · 🔴 dañado", "Puede requerir reparar o reinstalar Windows.");
            else if (est.IndexOf("Repairable", StringComparison.OrdinalIgnoreCase) >= 0)
                R.Agregar("Integridad del sistema (DISM /CheckHealth)", "Reparable", Estado.Aviso,
                          "🟢 sin daño · 🟡 reparable · 🔴 dañado", "Ejecuta: DISM /Online /Cleanup-Image /RestoreHealth y luego sfc /scannow");
            else
                R.NoDisp("Integridad del sistema (DISM /CheckHealth)", dism.Agotado ? "La consulta tardó demasiado" : "No se pudo consultar", null, null);

            // The script prints "date|ID" for the most recently installed hotfix that has an
            // install date, and prints nothing when none has one.
            var hf = Proc.PowerShell("$h = Get-HotFix | Where-Object { $_.InstalledOn } | Sort-Object InstalledOn -Descending | Select-Object -First 1; " +
                                    "if ($h) { $h.InstalledOn.ToString('yyyy-MM-dd') + '|' + $h.HotFixID }", 90000);
            // The regex pulls the date and ID out of the output even if PowerShell adds other text
            // around them.
            var mHf = System.Text.RegularExpressions.Regex.Match(hf.Texto, @"(\d{4}-\d{2}-\d{2})\|(\S+)");
            if (mHf.Success)
            {
                var fecha = DateTime.ParseExact(mHf.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Days are rounded down, so an update 9.8 days old reports 9.
                double dias2 = Math.Floor((DateTime.Now - fecha).TotalDays);
                R.Medir("Última actualización de Windows instalada", "dias_ultima_actualizacion", dias2, " días", 0,
                        mHf.Groups[2].Value + " del " + F.Fecha(fecha));
            }
            else R.NoDisp("Última actualización de Windows instalada", "No se pudo leer el historial de actualizaciones", "dias_ultima_actualizacion", " días");

            var pendientes = new List<string>();
            // Each of these three registry signals adds its own reason, and any one of them makes
            // the reboot pending.
            if (Reg.Existe(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) pendientes.Add("actualización de componentes");
            if (Reg.Existe(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) pendientes.Add("Windows Update");
            if (Reg.Leer(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations") != null) pendientes.Add("archivos por reemplazar");
            // The first argument is true when no reason was found, which selects "No"; any reason
            // selects "Sí" with the Aviso state.
            R.Bool("Reinicio pendiente", pendientes.Count == 0, "No", "Sí", Estado.Aviso, "🟢 no · 🟡 sí",
                   pendientes.Count > 0 ? "Motivo: " + string.Join(", ", pendientes.ToArray()) : "");

            // Called at this point so the support entry comes after the reboot check and before
            // uptime.
            Soporte(c);

            // ---------------------------------------------------------------- uptime y programas de inicio
            var os = Wmi.Primero("root\\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem");
            DateTime? arranque = Wmi.Fecha(os, "LastBootUpTime");
            // When HiberbootEnabled is 1, the uptime text adds a note that shutting down does not
            // reset the counter.
            int? inicioRapido = Reg.Int(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled");
            // Uptime keeps its fraction: 3 days 12 hours is passed as 3.5.
            if (arranque != null)
                R.Medir("Días encendido sin reiniciar", "dias_encendido", (DateTime.Now - arranque.Value).TotalDays, " días", 1,
                        "Último arranque: " + F.FechaHora(arranque.Value) + (inicioRapido == 1 ? ". Con el Inicio rápido activo, “Apagar” no reinicia el contador: usa “Reiniciar”." : ""));
            else R.NoDisp("Días encendido sin reiniciar", "No se pudo leer", "dias_encendido", " días");

            // Arranque real medido por Windows (evento 100), no el LastBootUpTime de WMI, que con Inicio rápido activo se queda viejo aunque se hayan hecho varios reinicios.
            var boot = Eventos.Leer("Microsoft-Windows-Diagnostics-Performance/Operational", Eventos.XPath(null, new[] { 100 }, 0, null), 1, true);
            // Requests only the newest event 100. Its BootTime field is treated as milliseconds
            // and divided by 1000, so 45230 becomes 45.23 s.
            double? bootMs = null;
            if (boot != null && boot.Count > 0)
            {
                string bt = Eventos.Dato(boot[0].Xml, "BootTime");
                double t;
                // Parsing uses the invariant culture. A missing or non-numeric BootTime leaves
                // bootMs null, which leads to NoDisp.
                if (bt != null && double.TryParse(bt, NumberStyles.Any, CultureInfo.InvariantCulture, out t)) bootMs = t;
            }
            if (bootMs != null)
                R.Medir("Tiempo de arranque", "arranque_seg", bootMs.Value / 1000.0, " s", 0,
                        "Último arranque medido" + (boot[0].Fecha != null ? " (" + F.Fecha(boot[0].Fecha.Value) + ")" : "") + " · evento 100 de Diagnostics-Performance");
            else R.NoDisp("Tiempo de arranque", "Windows no ha registrado un arranque completo reciente", "arranque_seg", " s");

            // The count is of unique names gathered from the Run keys and startup folders.
            var inicio = ProgramasInicio();
            R.Medir("Programas de inicio", "programas_inicio", inicio.Count, "", 0, inicio.Count > 0 ? string.Join(" · ", inicio.ToArray()) : "");

            // ---------------------------------------------------------------- temporales
            double bytes = TamanoTemporales();
            // Bytes are converted with decimal gigabytes, so 2 500 000 000 bytes shows as 2.50 GB.
            R.Medir("Archivos temporales", "temporales_gb", bytes / 1e9, " GB", 2,
                    "Carpetas Temp de todos los usuarios y de Windows. Se limpian con el Liberador de espacio (cleanmgr).");

            // ---------------------------------------------------------------- licencia
            var lic = Wmi.Primero("root\\cimv2", "SELECT Name, LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL");
            // status is null when the query returns no product or no LicenseStatus, and that leads
            // to NoDisp.
            double? status = Wmi.D(lic, "LicenseStatus");
            if (status != null)
                R.Bool("Activación de Windows", status.Value == 1, "Activado", EstadoLicencia((int)status.Value), Estado.Critico,
                       "🟢 activado · 🔴 sin activar", Wmi.S(lic, "Name") ?? "");
            else R.NoDisp("Activación de Windows", "No se pudo consultar", null, null);
        }

        /// <summary>
        /// Maps a numeric LicenseStatus to a label. Any value without its own case, including 1,
        /// falls to "Sin activar".
        /// </summary>
        private static string EstadoLicencia(int s)
        {
            switch (s)
            {
                case 0: return "Sin licencia";
                case 2: return "Periodo de gracia";
                case 3: return "Gracia adicional";
                case 4: return "Gracia no original";
                case 5: return "Notificación (sin activar)";
                case 6: return "Gracia extendida";
                default: return "Sin activar";
            }
        }

        /// <summary>
        /// Sorts the Windows edition into a support group, looks up that group's end-of-support
        /// date for the build, and emits one of four outcomes: unknown build, ended, ending soon,
        /// or supported.
        /// </summary>
        private static void Soporte(Contexto c)
        {
            var o = InfoWindows.Leer();
            string grupo = "hogar_pro";
            // The EnterpriseS test must come first because "Enterprise" is a substring of it.
            // Swapped, those editions would land in the empresa group.
            if (o.Edicion.IndexOf("EnterpriseS", StringComparison.OrdinalIgnoreCase) >= 0 || o.Edicion.IndexOf("IoTEnterpriseS", StringComparison.OrdinalIgnoreCase) >= 0) grupo = "ltsc";
            else if (o.Edicion.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0 || o.Edicion.IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0) grupo = "empresa";

            // A null result means the build has no entry for this group, which is handled by the
            // branch below.
            DateTime? fin = c.U.FinSoporte(grupo, o.Build);
            string titulo = o.Nombre + " " + o.Version;
            if (fin == null)
            {
                // For builds missing from the table, a build number above 26200 is reported as Ok
                // and anything else as Aviso.
                c.R.Agregar("Versión de Windows con soporte", titulo, o.BuildNum > 26200 ? Estado.Ok : Estado.Aviso,
                            "🟢 con soporte · 🟡 termina pronto · 🔴 sin soporte",
                            "La build " + o.Build + " no está en la tabla de umbrales.json (soporte_windows). Revisa su fecha en learn.microsoft.com.");
                return;
            }
            // Counts from today's midnight. An end date ten days ahead gives 10, and one already
            // past gives a negative number.
            double dias = (fin.Value - DateTime.Now.Date).TotalDays;
            double aviso = c.U.Num("dias_aviso_fin_soporte", 60);
            string txt = "Fin de soporte: " + F.Fecha(fin.Value);
            // A past end date is critical. Builds below 22000 get the ESU note, and the rest get
            // the Windows 11 update advice.
            if (dias < 0)
            {
                string extra = o.BuildNum < 22000 ? " Windows 10 solo recibe parches si el equipo está inscrito en ESU (Actualizaciones de Seguridad Extendidas)."
                                                  : " Actualiza a la versión más reciente de Windows 11 desde Windows Update.";
                c.R.Agregar("Versión de Windows con soporte", titulo, Estado.Critico,
                            "🟢 con soporte · 🟡 termina pronto · 🔴 sin soporte", txt + "." + extra);
                return;
            }
            // The warning window comes from dias_aviso_fin_soporte, with 60 passed as fallback.
            // With 60, 45 remaining days warns and 61 is Ok.
            if (dias <= aviso)
            {
                c.R.Agregar("Versión de Windows con soporte", titulo, Estado.Aviso,
                            "🟢 con soporte · 🟡 termina pronto · 🔴 sin soporte",
                            txt + " (en " + F.N(dias, 0) + " días). Actualiza a una versión más nueva.");
                return;
            }
            c.R.Agregar("Versión de Windows con soporte", titulo, Estado.Ok, "🟢 con soporte · 🟡 termina pronto · 🔴 sin soporte", txt);
        }

        /// <summary>
        /// Collects startup entries from the machine and user Run keys (native and WOW6432Node
        /// paths), then from both startup folders. Names are de-duplicated across all sources, and
        /// the first occurrence wins.
        /// </summary>
        private static List<string> ProgramasInicio()
        {
            var res = new List<string>();
            var hives = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            var subs = new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run" };
            foreach (var hive in hives)
            {
                try
                {
                    // Opens the 64-bit view explicitly, so the WOW6432Node path is read as a
                    // literal subkey rather than through redirection.
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    {
                        foreach (var sub in subs)
                        {
                            // Each Run path has its own StartupApproved key: Run32 for the
                            // WOW6432Node path and Run for the native one.
                            string dis = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + (sub.Contains("WOW6432Node") ? "Run32" : "Run");
                            foreach (var nombre in Reg.NombresValores(baseKey, sub))
                            {
                                // Empty value names are skipped, as are names disabled through
                                // StartupApproved or already collected.
                                if (string.IsNullOrEmpty(nombre) || Deshabilitado(baseKey, dis, nombre) || res.Contains(nombre)) continue;
                                res.Add(nombre);
                            }
                        }
                    }
                }
                catch (Exception ex) { Log.Error("Inicio " + hive, ex); }
            }
            // Carpetas de inicio del usuario y comunes.
            foreach (var carpeta in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
            {
                try
                {
                    // A folder path can come back empty, so both empty and missing folders are
                    // skipped.
                    if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)) continue;
                    foreach (var f in Directory.GetFiles(carpeta))
                    {
                        string nombre = Path.GetFileNameWithoutExtension(f);
                        // Compares names without extension, so "App.lnk" in a folder becomes "App"
                        // and merges with a Run value named "App".
                        if (f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase) || res.Contains(nombre)) continue;
                        res.Add(nombre);
                    }
                }
                catch (Exception ex) { Log.Error("Carpeta de inicio", ex); }
            }
            return res;
        }

        /// <summary>
        /// Returns true only when the StartupApproved value exists as bytes with its lowest bit
        /// set. A missing key, a missing value, another type or any exception counts as enabled.
        /// </summary>
        private static bool Deshabilitado(RegistryKey hive, string ruta, string nombre)
        {
            try
            {
                using (var k = hive.OpenSubKey(ruta))
                {
                    // Tests the low bit of the first byte: 0x03 & 1 = 1 means disabled, and 0x02 &
                    // 1 = 0 means enabled.
                    var v = k == null ? null : k.GetValue(nombre) as byte[];
                    // StartupApproved: valor 02/06 = habilitado, 03/07 = deshabilitado.
                    return v != null && v.Length > 0 && (v[0] & 0x01) == 0x01;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Sums the Windows Temp folder plus the AppData\Local\Temp folder of every directory under
        /// Users. All folders share a single 30-second deadline.
        /// </summary>
        private static double TamanoTemporales()
        {
            var dirs = new List<string>();
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            try
            {
                // The Users folder is looked for on the same drive root as the Windows folder.
                string usuarios = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), "Users");
                if (Directory.Exists(usuarios))
                    foreach (var d in Directory.GetDirectories(usuarios))
                        dirs.Add(Path.Combine(d, @"AppData\Local\Temp"));
            }
            catch (Exception ex) { Log.Error("Usuarios", ex); }

            double total = 0;
            // The deadline is shared across all folders, so once it passes the remaining folders
            // return 0 and the total covers only what was measured in time.
            var limite = DateTime.Now.AddSeconds(30);
            foreach (var d in dirs) total += Tamano(d, limite, 0);
            return total;
        }

        /// <summary>
        /// Recursively sums file sizes. It returns 0 when past the deadline or deeper than 25
        /// levels, and on any directory error keeps whatever was counted before the error.
        /// </summary>
        private static double Tamano(string dir, DateTime limite, int nivel)
        {
            double total = 0;
            if (DateTime.Now > limite || nivel > 25) return total;
            try
            {
                if (!Directory.Exists(dir)) return total;
                var di = new DirectoryInfo(dir);
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return total; // no seguir enlaces
                foreach (var f in di.GetFiles())
                {
                    // A file whose size cannot be read is skipped without stopping the rest of the
                    // folder.
                    try { total += f.Length; } catch { }
                }
                // Each subfolder is measured one level deeper, so the depth limit stops recursion
                // after 25 nested levels.
                foreach (var sub in di.GetDirectories()) total += Tamano(sub.FullName, limite, nivel + 1);
            }
            catch { }
            return total;
        }
    }
}
