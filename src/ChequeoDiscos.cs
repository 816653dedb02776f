/*
 * Builds a list of the machine's physical disks from the Windows storage WMI classes. When
 * smartctl is available, it adds that tool's JSON output to each disk. It then writes each disk's
 * health, followed by volume space, response time and System-log disk errors, into the report on
 * c.R. Ejecutar sets the order: DiscosWindows builds the list, LeerSmartctl merges each smartctl
 * device into a matching entry or appends a new one, and each disk goes to the NVMe, ATA or
 * Windows-counter evaluation. Error counters are compared with the value stored under the disk's
 * normalized serial in c.Hist, so trends depend on the serial staying the same between runs.
 * Volumenes, Rendimiento and EventosDisco then read the shared disk list for type, number and
 * drive letters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SaludPC
{
    // ==================== Discos físicos, SMART y vida útil ====================

    public static class ChequeoDiscos
    {
        // ----------------------------------------------------------------- smartctl

        // Ruta de smartctl: la que se incrusta en el .exe (lo habitual), una junto al programa o la instalada.
        public static string RutaSmartctl(string dirBase)
        {
            // The embedded copy is tried first. Only when Incrustados.Herramienta returns null are
            // the folders below checked, in the order listed.
            string incrustada = Incrustados.Herramienta("smartctl.exe", dirBase);
            if (incrustada != null) return incrustada;
            string[] cand = new string[] { Path.Combine(dirBase, "tools\\smartctl.exe"),
                                           Path.Combine(dirBase, "tools\\smartmontools\\bin\\smartctl.exe"),
                                           Path.Combine(dirBase, "tools\\bin\\smartctl.exe"),
                                           Path.Combine(dirBase, "smartctl.exe"),
                                           @"C:\Program Files\smartmontools\bin\smartctl.exe" };
            // The first candidate that exists wins. Null means no copy was found, and Ejecutar
            // then reports SMART from Windows counters only.
            foreach (string c in cand) if (File.Exists(c)) return c;
            return null;
        }

        public static void Ejecutar(Contexto c)
        {
            // The Windows list has to exist before smartctl runs, because LeerSmartctl matches
            // each smartctl device against these entries by serial, model and capacity.
            List<Disco> discos = DiscosWindows();
            string smartctl = RutaSmartctl(c.DirBase);
            if (smartctl != null) LeerSmartctl(smartctl, discos);
            else c.R.Nota("Este .exe no incluye smartctl: el SMART de los discos se leyó con los contadores de Windows, que son más limitados.");

            foreach (Disco d in discos)
            {
                c.R.Seccion(d.Titulo());
                // Empty firmware or bus strings become null entries in the array given to F.Unir.
                // The last part shows whether smartctl supplied the data.
                c.R.Info("Identificación", d.Modelo, F.Unir(new string[] {
                    "Serie: " + d.Serie,
                    d.Firmware.Length > 0 ? "Firmware: " + d.Firmware : null,
                    d.Bus.Length > 0 ? "Bus: " + d.Bus : null,
                    "Datos: " + (d.ConSmartctl ? "smartctl" : "Windows") }, " · "));
                try
                {
                    // Routing order: an NVMe disk with a smartctl health log goes to EvaluarNvme.
                    // A disk goes to EvaluarAta only when smartctl produced at least one
                    // attribute. Everything else uses the Windows reliability counters. For
                    // example, a SATA SSD that smartctl saw but that returned an empty attribute
                    // table ends up in EvaluarWindows.
                    if (d.Tipo == "NVMe" && d.Nvme != null) EvaluarNvme(c, d);
                    else if (d.ConSmartctl && d.Attrs.Count > 0) EvaluarAta(c, d);
                    else EvaluarWindows(c, d);
                }
                catch (Exception ex)
                {
                    // A failure while evaluating one disk is logged and the loop continues with
                    // the next disk. Rows already added for the failing disk stay in the report.
                    Log.Error("Evaluar disco " + d.Modelo, ex);
                }
            }

            // ---------------------------------------------------- espacio y rendimiento
            c.R.Seccion("Discos: espacio, rendimiento y errores");
            // These three run on the list after the smartctl merge, so a type set from smartctl's
            // rotation rate decides whether HDD or SSD thresholds and checks apply.
            Volumenes(c, discos);
            Rendimiento(c, discos);
            EventosDisco(c, discos);
        }

        // ----------------------------------------------------------------- Windows

        private static List<Disco> DiscosWindows()
        {
            List<Disco> lista = new List<Disco>();
            // The index key is the raw DeviceId string, which is how the reliability-counter query
            // below is joined back to its disk.
            Dictionary<string, Disco> porNumero = new Dictionary<string, Disco>();

            foreach (ManagementBaseObject mo in Wmi.Consultar(@"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, FriendlyName, SerialNumber, MediaType, BusType, Size, " +
                "HealthStatus, FirmwareVersion FROM MSFT_PhysicalDisk"))
            {
                Disco d = new Disco();
                string id = Wmi.S(mo, "DeviceId") ?? "";
                // Numero stays null when DeviceId is not an integer. Such a disk sorts as 99 and
                // never receives drive letters or performance and event-log matches.
                int n; if (int.TryParse(id, out n)) d.Numero = n;
                d.Modelo = Wmi.S(mo, "FriendlyName") ?? "";
                d.Serie = Wmi.S(mo, "SerialNumber") ?? "";
                d.Firmware = Wmi.S(mo, "FirmwareVersion") ?? "";
                d.Capacidad = Wmi.D(mo, "Size");
                double? media = Wmi.D(mo, "MediaType");
                double? bus = Wmi.D(mo, "BusType");
                double? salud = Wmi.D(mo, "HealthStatus");
                if (salud.HasValue) d.Salud = (int)salud.Value;
                // Bus type 17 makes the disk NVMe whatever its media type. Otherwise MediaType 3
                // gives HDD and 4 gives SSD. Any other value leaves Tipo at the Disco default.
                if (bus.HasValue && bus.Value == 17) d.Tipo = "NVMe";
                else if (media.HasValue && media.Value == 3) d.Tipo = "HDD";
                else if (media.HasValue && media.Value == 4) d.Tipo = "SSD";
                d.Bus = NombreBus(bus);
                // Bus code 7 is the one NombreBus labels USB. EsUsb changes the wording in Global
                // and moves event-log errors into the separate removable-device count.
                d.EsUsb = bus.HasValue && bus.Value == 7;
                lista.Add(d);
                // A repeated DeviceId replaces the index entry, but both disks remain in lista.
                porNumero[id] = d;
            }

            foreach (ManagementBaseObject mo in Wmi.Consultar(@"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, Temperature, Wear, ReadErrorsUncorrected, WriteErrorsUncorrected, " +
                "PowerOnHours FROM MSFT_StorageReliabilityCounter"))
            {
                Disco d;
                // Counter rows whose DeviceId matches no disk from the first query are skipped.
                if (!porNumero.TryGetValue(Wmi.S(mo, "DeviceId") ?? "", out d)) continue;
                double? temp = Wmi.D(mo, "Temperature");
                // Temperatures of 0 or less, or of 150 or more, are ignored and Temp stays null.
                // The smartctl and NVMe paths apply the same range.
                if (temp.HasValue && temp.Value > 0 && temp.Value < 150) d.Temp = temp;
                d.Wear = Wmi.D(mo, "Wear");
                d.ErroresLectura = Wmi.D(mo, "ReadErrorsUncorrected");
                d.ErroresEscritura = Wmi.D(mo, "WriteErrorsUncorrected");
                double? horas = Wmi.D(mo, "PowerOnHours");
                // Zero power-on hours is treated as not reported.
                if (horas.HasValue && horas.Value > 0) d.Horas = horas;
            }

            foreach (ManagementBaseObject mo in Wmi.Consultar(@"root\Microsoft\Windows\Storage",
                "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
            {
                double? num = Wmi.D(mo, "DiskNumber");
                // DriveLetter can arrive as a char or as a numeric character code. Partitions
                // without a letter give null and are skipped.
                object lo = Wmi.P(mo, "DriveLetter");
                if (!num.HasValue || lo == null) continue;
                char letra;
                if (lo is char) letra = (char)lo;
                else letra = Convert.ToChar(Convert.ToUInt16(lo, CultureInfo.InvariantCulture));
                // Codes that are not letters, such as a zero character, are dropped.
                if (!char.IsLetter(letra)) continue;
                // The letter is added to every disk with that number. For example, a partition on
                // disk 1 with letter D adds "D:" to that disk's Letras.
                foreach (Disco d in lista)
                    if (d.Numero.HasValue && d.Numero.Value == (int)num.Value)
                        d.Letras.Add(letra + ":");
            }
            // Disks are sorted by number in ascending order, and disks without a number use 99 so
            // they go last. List.Sort does not keep the original order of equal keys.
            lista.Sort(delegate(Disco a, Disco b) { return (a.Numero ?? 99).CompareTo(b.Numero ?? 99); });
            return lista;
        }

        private static string NombreBus(double? b)
        {
            if (!b.HasValue) return "";
            switch ((int)b.Value)
            {
                case 1: return "SCSI";
                case 3: return "ATA";
                case 7: return "USB";
                case 8: return "RAID";
                case 10: return "SAS";
                case 11: return "SATA";
                case 12: return "SD";
                case 13: return "MMC";
                case 17: return "NVMe";
                // Codes without a name are shown with their number. For example, 9 becomes "Tipo
                // 9".
                default: return "Tipo " + b.Value;
            }
        }

        // ----------------------------------------------------------------- smartctl

        private static void LeerSmartctl(string exe, List<Disco> discos)
        {
            // --scan-open -j lists the devices as JSON, with a 60 s limit. A parse error is logged
            // and json stays null.
            SalidaProceso listado = Proc.Ejecutar(exe, "--scan-open -j", 60000);
            object json = null;
            try { json = Json.Parse(listado.Texto); }
            catch (Exception ex) { Log.Error("smartctl --scan-open", ex); }

            foreach (object dev in Json.Arr(json, "devices"))
            {
                string ruta = Json.Str(dev, "name");
                string tipo = Json.Str(dev, "type");
                if (String.IsNullOrEmpty(ruta)) continue;
                // The device type is passed with -d only when the scan gave one. For example, name
                // /dev/sda with type sat gives "-x -j -d sat /dev/sda".
                string args = "-x -j " + (String.IsNullOrEmpty(tipo) ? "" : "-d " + tipo + " ") + ruta;
                SalidaProceso sp = Proc.Ejecutar(exe, args, 90000);
                object obj = null;
                try { obj = Json.Parse(sp.Texto); }
                catch (Exception ex) { Log.Error("smartctl " + args, ex); }
                // A device whose output could not be parsed is skipped.
                if (obj == null) continue;

                string modelo = Json.Str(obj, "model_name") ?? Json.Str(obj, "scsi_model_name") ?? "";
                string serie = Json.Str(obj, "serial_number") ?? "";
                // A device reporting neither a model nor a serial is skipped.
                if (modelo.Length == 0 && serie.Length == 0) continue;

                string serieN = Disco.Normalizar(serie);
                bool repetido = false;
                // Duplicate guard: a normalized serial of at least 4 characters already claimed by
                // a smartctl-merged disk means the same drive was listed under another device
                // path, so it is read only once. Shorter serials bypass the check.
                if (serieN.Length >= 4)
                    foreach (Disco d in discos)
                        if (d.ConSmartctl && d.SerieNorm == serieN) repetido = true;
                if (repetido) continue;

                double? cap = Json.Num(obj, "user_capacity", "bytes");
                // Emparejar returns a Windows entry that has not been merged yet. With no match, a
                // new Disco is appended only when the capacity is positive. Such a disk has no
                // Numero and no letters, so Rendimiento and EventosDisco cannot link to it.
                Disco disco = Emparejar(discos, modelo, serie, cap);
                if (disco == null)
                {
                    if (!cap.HasValue || cap.Value <= 0) continue;
                    disco = new Disco();
                    discos.Add(disco);
                }
                disco.ConSmartctl = true;
                // smartctl values replace the Windows ones only when they are non-empty. Capacity
                // is replaced only when present.
                disco.Modelo = modelo.Length > 0 ? modelo : disco.Modelo;
                if (serie.Length > 0) disco.Serie = serie;
                string fw = Json.Str(obj, "firmware_version");
                if (!String.IsNullOrEmpty(fw)) disco.Firmware = fw;
                if (cap.HasValue) disco.Capacidad = cap;
                string protocolo = Json.Str(obj, "device", "protocol") ?? "";
                double? rotacion = Json.Num(obj, "rotation_rate");
                // The NVMe protocol wins. Otherwise a rotation rate above 0 means HDD and exactly
                // 0 means SSD. When the rate is absent, the type from Windows is kept.
                if (protocolo.Equals("NVMe", StringComparison.OrdinalIgnoreCase)) disco.Tipo = "NVMe";
                else if (rotacion.HasValue) disco.Tipo = rotacion.Value > 0 ? "HDD" : "SSD";
                // Global prefers this pass/fail value over Windows HealthStatus whenever it has a
                // value.
                disco.SmartOk = Json.Bool(obj, "smart_status", "passed");
                double? temp = Json.Num(obj, "temperature", "current");
                if (temp.HasValue && temp.Value > 0 && temp.Value < 150) disco.Temp = temp;
                double? horas = Json.Num(obj, "power_on_time", "hours");
                if (horas.HasValue) disco.Horas = horas;
                double? sec = Json.Num(obj, "logical_block_size");
                // The sector size converts Logical Sectors Written into TB in EvaluarAta. A
                // missing or zero size leaves the Disco default in place.
                if (sec.HasValue && sec.Value > 0) disco.TamSector = sec.Value;

                // The table is rebuilt from this device's output only. Rows without an id are
                // skipped, and a repeated id overwrites the earlier row.
                disco.Attrs.Clear();
                foreach (object a in Json.Arr(obj, "ata_smart_attributes", "table"))
                {
                    Atributo at = new Atributo();
                    double? id = Json.Num(a, "id");
                    if (!id.HasValue) continue;
                    at.Id = (int)id.Value;
                    at.Nombre = Json.Str(a, "name") ?? "";
                    at.Valor = Json.Num(a, "value") ?? 0;
                    at.Peor = Json.Num(a, "worst") ?? 0;
                    at.Umbral = Json.Num(a, "thresh") ?? 0;
                    // Missing numeric fields become 0. A threshold of 0 is later read by
                    // BajoUmbral as "no threshold".
                    at.Raw = Json.Num(a, "raw", "value") ?? 0;
                    at.WhenFailed = Json.Str(a, "when_failed") ?? "";
                    disco.Attrs[at.Id] = at;
                }
                foreach (object pagina in Json.Arr(obj, "ata_device_statistics", "pages"))
                {
                    foreach (object st in Json.Arr(pagina, "table"))
                    {
                        string nombre = Json.Str(st, "name") ?? "";
                        double? valor = Json.Num(st, "value");
                        if (!valor.HasValue) continue;
                        // The endurance statistic is found by substring match, while sectors
                        // written needs an exact name match. Rows without a numeric value are
                        // ignored.
                        if (nombre.IndexOf("Percentage Used Endurance", StringComparison.OrdinalIgnoreCase) >= 0)
                            disco.PctUsadoStats = valor;
                        else if (nombre.Equals("Logical Sectors Written", StringComparison.OrdinalIgnoreCase))
                            disco.SectoresEscritos = valor;
                    }
                }
                // The NVMe health log is kept as a raw JSON object. Its presence, together with
                // Tipo NVMe, is what routes the disk to EvaluarNvme.
                disco.Nvme = Json.Get(obj, "nvme_smart_health_information_log");
            }
        }

        private static Disco Emparejar(List<Disco> discos, string modelo, string serie, double? cap)
        {
            // Match priority: first an exact normalized serial, then containment of one serial in
            // the other when both have at least 6 characters, and finally model plus capacity.
            // Disks already merged from smartctl are never returned.
            string serieN = Disco.Normalizar(serie);
            if (serieN.Length > 0)
            {
                foreach (Disco d in discos)
                    if (!d.ConSmartctl && d.SerieNorm == serieN) return d;
                foreach (Disco d in discos)
                    if (!d.ConSmartctl && Math.Min(d.SerieNorm.Length, serieN.Length) >= 6 && (d.SerieNorm.Contains(serieN) || serieN.Contains(d.SerieNorm))) return d;
            }
            string modeloN = Disco.Normalizar(modelo);
            Disco unico = null;
            int coincidencias = 0;
            foreach (Disco d in discos)
            {
                // An empty smartctl model disables model matching entirely, so the result is null
                // unless a serial matched above.
                if (d.ConSmartctl || modeloN.Length == 0) continue;
                string m = Disco.Normalizar(d.Modelo);
                bool pm = m.Length > 0 && (m.Contains(modeloN) || modeloN.Contains(m));
                // Capacities agree when they differ by less than 1% of smartctl's value. For
                // example, 500e9 against 498e9 differs by 2e9, which is under 5e9, so they match.
                bool pc = cap.HasValue && d.Capacidad.HasValue && Math.Abs(cap.Value - d.Capacidad.Value) < cap.Value * 0.01;
                // When smartctl gave no capacity, the model match alone is enough.
                if (pm && (pc || !cap.HasValue)) { unico = d; coincidencias++; }
            }
            // Two or more candidates count as ambiguous, for example two identical drives, and the
            // result is null instead of a guess.
            return coincidencias == 1 ? unico : null;
        }

        // ---------------------------------------------------------------- evaluación

        private static void Global(Contexto c, Disco d)
        {
            // smartctl's PASSED/FAILED takes precedence. Windows HealthStatus is mapped as 0 =
            // healthy, 1 = warning, and any other value = unhealthy.
            if (d.SmartOk.HasValue)
                c.R.Bool("Estado SMART global", d.SmartOk.Value, "PASSED", "FAILED", Estado.Critico,
                    "🟢 PASSED · 🔴 FAILED", d.SmartOk.Value ? "" : "El propio disco predice una falla: respalda tus datos de inmediato.");
            else if (d.Salud.HasValue)
            {
                if (d.Salud.Value == 0) c.R.Agregar("Estado de salud (Windows)", "Sano", Estado.Ok, "🟢 PASSED · 🔴 FAILED", "");
                else if (d.Salud.Value == 1) c.R.Agregar("Estado de salud (Windows)", "Advertencia", Estado.Aviso, "🟢 PASSED · 🔴 FAILED", "Windows detecta un problema con el disco.");
                else c.R.Agregar("Estado de salud (Windows)", "No saludable", Estado.Critico, "🟢 PASSED · 🔴 FAILED", "Windows predice una falla: respalda tus datos de inmediato.");
            }
            else c.R.NoDisp("Estado SMART global", d.EsUsb ? "Muchas memorias USB y carcasas externas no reportan SMART" : "El disco no reportó su estado");
        }

        // Contador de errores: rojo solo si aumenta desde el reporte anterior.
        private static void Contador(Contexto c, Disco d, string metrica, string clave, double? v, string detalle)
        {
            // An absent counter adds no row and nothing to history.
            if (!v.HasValue) return;
            Resultado r = c.R.Medir(metrica, clave, v, "", 0, detalle);
            Umbral u = c.U.Get(clave);
            // The previous value is looked up by normalized serial plus metric key, so the ATA,
            // NVMe and Windows paths share history wherever they use the same key.
            double? antes = c.Hist.Anterior(d.SerieNorm, clave);
            string fechaAnterior = c.Hist.FechaAnterior(d.SerieNorm);
            // On an increase, the row turns critical if the threshold has RojoSiAumenta. Otherwise
            // it is raised to at least a warning. For example, previous 3 and current 5 gives
            // "Aumentó de 3 a 5".
            if (antes.HasValue && v.Value > antes.Value)
            {
                if (u != null && u.RojoSiAumenta) r.Estado = Estado.Critico; else if (r.Estado < Estado.Aviso) r.Estado = Estado.Aviso;
                r.Detalle = F.Unir(new string[] { r.Detalle, "Aumentó de " + F.N(antes.Value, 0) + " a " + F.N(v.Value, 0) + " desde el reporte del " + fechaAnterior }, " · ");
            }
            else if (antes.HasValue) r.Detalle = F.Unir(new string[] { r.Detalle, "Sin cambios desde el reporte del " + fechaAnterior }, " · ");
            else if (u != null && u.RojoSiAumenta && v.Value > 0) r.Detalle = F.Unir(new string[] { r.Detalle, "Primer reporte de este disco: vuelve a ejecutar NovaHealtPC más adelante para saber si aumenta" }, " · ");
            // The value is recorded after the comparison above, so the next run compares against
            // this reading.
            c.Hist.Registrar(d.SerieNorm, clave, v.Value);
        }

        /// <summary>
        /// Returns null when the attribute is absent, so Contador skips it. A present attribute
        /// with a raw value of 0 still produces a row.
        /// </summary>
        private static double? Raw(Disco d, int id)
        {
            Atributo a = d.A(id);
            return a == null ? (double?)null : a.Raw;
        }

        /// <summary>
        /// True when any part appears in the attribute name, ignoring case.
        /// </summary>
        private static bool NombreTiene(Atributo a, params string[] partes)
        {
            foreach (string p in partes)
                if (a.Nombre.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void Temperatura(Contexto c, Disco d, string clave)
        {
            // clave picks the threshold set for the disk type, for example hdd_temp or nvme_temp.
            if (d.Temp.HasValue) c.R.Medir("Temperatura", clave, d.Temp, " °C", 0, "");
            else c.R.NoDisp("Temperatura", "El disco no la reporta", clave, " °C");
        }

        private static void Horas(Contexto c, Disco d, string clave)
        {
            if (!d.Horas.HasValue) return;
            // 8766 hours is 365.25 days × 24. For example, 26,298 h gives ≈ 3.0 years. With clave
            // null, the hours appear as plain information with no threshold.
            string det = "≈ " + F.N(d.Horas.Value / 8766.0, 1) + " años encendido";
            if (clave != null) c.R.Medir("Horas encendido", clave, d.Horas, " h", 0, det + ". Un valor alto indica desgaste por edad.");
            else c.R.Info("Horas encendido", F.N(d.Horas.Value, 0) + " h", det);
        }

        private static void BajoUmbral(Contexto c, Disco d)
        {
            List<string> bajo = new List<string>();
            List<string> pasado = new List<string>();
            foreach (Atributo a in d.Attrs.Values)
            {
                // A threshold of 0 is skipped for the value test. when_failed "now" also counts as
                // a current failure, while "past" only produces a warning. Ids are shown in
                // two-digit hex, so 197 appears as "C5".
                if (a.Umbral > 0 && a.Valor <= a.Umbral)
                    bajo.Add(a.Id.ToString("X2") + " " + a.Nombre + " (" + a.Valor + " ≤ " + a.Umbral + ")");
                else if (a.WhenFailed.Equals("now", StringComparison.OrdinalIgnoreCase))
                    bajo.Add(a.Id.ToString("X2") + " " + a.Nombre);
                else if (a.WhenFailed.Equals("past", StringComparison.OrdinalIgnoreCase))
                    pasado.Add(a.Id.ToString("X2") + " " + a.Nombre);
            }
            // Current failures outrank past ones, and at most one row is added.
            if (bajo.Count > 0)
                c.R.Agregar("Atributos bajo el umbral del fabricante", bajo.Count.ToString(), Estado.Critico,
                    "🟢 ninguno · 🔴 valor normalizado ≤ umbral", "El disco está fallando: " + String.Join(", ", bajo.ToArray()));
            else if (pasado.Count > 0)
                c.R.Agregar("Atributos bajo el umbral del fabricante", "En el pasado", Estado.Aviso,
                    "🟢 ninguno · 🔴 valor normalizado ≤ umbral", "Estuvieron por debajo del umbral alguna vez: " + String.Join(", ", pasado.ToArray()));
            else c.R.Agregar("Atributos bajo el umbral del fabricante", "Ninguno", Estado.Ok,
                "🟢 ninguno · 🔴 valor normalizado ≤ umbral", d.Attrs.Count + " atributos revisados");
        }

        private static void EvaluarAta(Contexto c, Disco d)
        {
            Global(c, d);
            BajoUmbral(c, d);

            // The HDD branch reports its counters, temperature and hours, then returns. Any other
            // type, unknown included, continues as SSD/eMMC.
            if (d.Tipo == "HDD")
            {
                // Attribute ids are labelled in hex: 5 = 05, 197 = C5, 198 = C6, 187 = BB, 199 =
                // C7, 10 = 0A, 188 = BC, 196 = C4. Keys such as smart_pendientes are shared with
                // the SSD branch.
                Contador(c, d, "05 Sectores reasignados", "hdd_05_reasignados", Raw(d, 5), "");
                Contador(c, d, "C5 Sectores pendientes", "smart_pendientes", Raw(d, 197), "Sectores inestables esperando reasignación");
                Contador(c, d, "C6 Incorregibles offline", "smart_incorregibles_offline", Raw(d, 198), "");
                Contador(c, d, "BB Errores incorregibles reportados", "smart_incorregibles_reportados", Raw(d, 187), "");
                Contador(c, d, "C7 Errores CRC UDMA", "smart_crc", Raw(d, 199), "Si aumenta, revisa el cable o puerto SATA (no es el disco)");
                Contador(c, d, "0A Reintentos de giro", "smart_reintentos_giro", Raw(d, 10), "");
                Contador(c, d, "BC Timeouts de comando", "smart_timeouts", Raw(d, 188), "");
                Contador(c, d, "C4 Eventos de reasignación", "smart_eventos_reasignacion", Raw(d, 196), "");
                Temperatura(c, d, "hdd_temp");
                Horas(c, d, "hdd_horas");
                return;
            }

            // ------------------------------------------------------- SSD / eMMC
            double? vida = null;
            string origenVida = null;
            // The Device Statistics percentage is preferred. For example, 7 used gives 93
            // remaining, and anything above 100 used is clamped to 0.
            if (d.PctUsadoStats.HasValue)
            {
                vida = Math.Max(0, 100 - d.PctUsadoStats.Value);
                origenVida = "Device Statistics (Percentage Used Endurance Indicator)";
            }
            else
            {
                // Candidate ids are tried in this order. The first one with a normalized value
                // from 1 to 100 and a wear-like name wins. The name check avoids reading an
                // unrelated attribute that shares the id.
                int[] candidatos = new int[] { 231, 169, 202, 233, 177, 173 };
                foreach (int id in candidatos)
                {
                    Atributo a = d.A(id);
                    if (a == null || a.Valor > 100 || a.Valor <= 0) continue;
                    if (!NombreTiene(a, "Life", "Wear", "Remain", "Endurance")) continue;
                    vida = a.Valor;
                    origenVida = a.Id.ToString("X2") + " " + a.Nombre + " (valor normalizado)";
                    break;
                }
            }
            if (vida.HasValue) c.R.Medir("Vida restante", "ssd_vida_pct", vida, "%", 0, origenVida);
            else c.R.NoDisp("Vida restante", "Este SSD no reporta desgaste en un atributo reconocible", "ssd_vida_pct", "%");

            // Datos escritos en total.
            double? tb = null;
            // Example: 2e9 sectors × 512 bytes = 1.024e12 bytes, shown as 1.0 TB. The attribute
            // 241 fallback assumes 512-byte units.
            if (d.SectoresEscritos.HasValue) tb = d.SectoresEscritos.Value * d.TamSector / 1e12;
            else
            {
                Atributo a = d.A(241);
                if (a != null && NombreTiene(a, "LBAs_Written")) tb = a.Raw * 512 / 1e12;
            }
            if (tb.HasValue) c.R.Info("Datos escritos", F.N(tb.Value, 1) + " TB", "Compáralo con el TBW del fabricante: 🟢 <50% · 🟡 50–90% · 🔴 >90%");
            else c.R.NoDisp("Datos escritos", "El SSD no lo reporta en un formato estándar");

            // Only the first reserve attribute with a matching name is reported, because every
            // branch below ends the loop.
            int[] reservas = new int[] { 170, 180, 232 };
            foreach (int id in reservas)
            {
                Atributo a = d.A(id);
                if (a == null || !NombreTiene(a, "Rsvd", "Reserv", "Spare", "Avail")) continue;
                string nombre = "Bloques de reserva (" + a.Id.ToString("X2") + ")";
                if (a.Umbral > 0 && a.Valor <= a.Umbral)
                {
                    c.R.Agregar(nombre, F.N(a.Valor, 0), Estado.Critico, c.U.Rango("ssd_reserva_normalizado", ""),
                        "Por debajo del umbral del fabricante (" + a.Umbral + ")");
                    break;
                }
                // A normalized value and a threshold that are both 0 are treated as not applicable
                // rather than as an empty reserve.
                if (a.Valor == 0 && a.Umbral == 0) { c.R.Info(nombre, "No aplica", "Este modelo no usa el valor normalizado para la reserva"); break; }
                c.R.Medir(nombre, "ssd_reserva_normalizado", a.Valor, "", 0, "Valor normalizado (100 = nuevo)");
                break;
            }

            // Raw values of all program and erase failure attributes are summed into one counter.
            // For example, Program_Fail 2 plus Erase_Fail 1 gives 3.
            double fallos = 0;
            bool hayFallos = false;
            foreach (Atributo a in d.Attrs.Values)
                if (NombreTiene(a, "Program_Fail", "Prog_Fail", "Erase_Fail")) { fallos += a.Raw; hayFallos = true; }
            // The row appears only when at least one such attribute exists, so drives without them
            // get no zero row.
            if (hayFallos) Contador(c, d, "Fallos de programación o borrado", "ssd_fallos_prog_borrado", fallos, "");
            Contador(c, d, "05 Bloques reasignados", "ssd_05_reasignados", Raw(d, 5), "");
            Contador(c, d, "BB Errores incorregibles reportados", "smart_incorregibles_reportados", Raw(d, 187), "");
            Contador(c, d, "C5 Sectores pendientes", "smart_pendientes", Raw(d, 197), "");
            Contador(c, d, "C7 Errores CRC UDMA", "smart_crc", Raw(d, 199), "Si aumenta, revisa el cable o puerto SATA (no es el disco)");
            Temperatura(c, d, "ssd_temp");

            // The first of ids 174 and 192 whose name suggests power loss is shown with its raw
            // count. Ids with other names are ignored.
            int[] apagados = new int[] { 174, 192 };
            foreach (int id in apagados)
            {
                Atributo a = d.A(id);
                if (a != null && NombreTiene(a, "Power_Loss", "Unsafe", "Unexpect", "Power-Off"))
                {
                    c.R.Info("Apagados inseguros", F.N(a.Raw, 0), "Muchos indican cortes de luz o apagados forzados");
                    break;
                }
            }
            // SSD hours are shown as information only, without a threshold.
            Horas(c, d, null);
        }

        private static void EvaluarNvme(Contexto c, Disco d)
        {
            object s = d.Nvme;
            // critical_warning is a bitmask, and bits 0 to 4 each add a cause. For example, w = 5
            // lists the reserve below threshold and degraded reliability. When the field is
            // absent, Global reports the overall status instead.
            double? warning = Json.Num(s, "critical_warning");
            if (warning.HasValue)
            {
                int w = (int)warning.Value;
                if (w == 0) c.R.Agregar("Critical Warning", "0", Estado.Ok, "🟢 0 · 🔴 ≠ 0", "");
                else
                {
                    List<string> causas = new List<string>();
                    if ((w & 1) != 0) causas.Add("reserva por debajo del umbral");
                    if ((w & 2) != 0) causas.Add("temperatura fuera de rango");
                    if ((w & 4) != 0) causas.Add("confiabilidad degradada");
                    if ((w & 8) != 0) causas.Add("disco en modo solo lectura");
                    if ((w & 16) != 0) causas.Add("falla de la memoria de respaldo");
                    c.R.Agregar("Critical Warning", w.ToString(), Estado.Critico, "🟢 0 · 🔴 ≠ 0", "Alerta del propio disco: " + String.Join(", ", causas.ToArray()) + ". Respalda tus datos.");
                }
            }
            else Global(c, d);

            double? temp = Json.Num(s, "temperature");
            // A valid temperature from the NVMe log replaces any earlier reading.
            if (temp.HasValue && temp.Value > 0 && temp.Value < 150) d.Temp = temp;
            Temperatura(c, d, "nvme_temp");

            double? spare = Json.Num(s, "available_spare");
            double? umbral = Json.Num(s, "available_spare_threshold");
            if (spare.HasValue)
            {
                string rango = "🟢 100% · 🟡 > umbral · 🔴 ≤ umbral" + (umbral.HasValue ? " (" + umbral.Value + "%)" : "");
                // At or below the threshold is critical, below 100 is a warning, and 100 is OK.
                // For example, spare 95 with threshold 10 gives a warning.
                Estado e = umbral.HasValue && spare.Value <= umbral.Value ? Estado.Critico : spare.Value < 100 ? Estado.Aviso : Estado.Ok;
                c.R.Agregar("Available Spare (reserva)", F.N(spare.Value, 0) + "%", e, rango, "");
            }
            c.R.Medir("Percentage Used (desgaste)", "nvme_uso_pct", Json.Num(s, "percentage_used"), "%", 0, "100% = fin de la vida nominal del fabricante");
            Contador(c, d, "Errores de medio e integridad de datos", "nvme_errores_medio", Json.Num(s, "media_errors"), "");
            double? calido = Json.Num(s, "warning_temp_time");
            double? critico = Json.Num(s, "critical_comp_time");
            // Any minutes at critical temperature force a critical row, with the
            // warning-temperature minutes given as detail. Otherwise the warning minutes are
            // measured against the threshold.
            if (critico.HasValue && critico.Value > 0)
                c.R.Agregar("Tiempo en temperatura de alerta o crítica", F.N(critico.Value, 0) + " min críticos", Estado.Critico, c.U.Rango("nvme_min_temp_alerta", " min"), "Alerta: " + F.N(calido ?? 0, 0) + " min");
            else c.R.Medir("Tiempo en temperatura de alerta o crítica", "nvme_min_temp_alerta", calido, " min", 0, "");
            double? escrito = Json.Num(s, "data_units_written");
            // Each data unit is 512,000 bytes. For example, 20,000,000 units give 1.024e13 bytes,
            // shown as 10.2 TB.
            if (escrito.HasValue) c.R.Info("Datos escritos", F.N(escrito.Value * 512000 / 1e12, 1) + " TB", "Compáralo con el TBW del fabricante: 🟢 <50% · 🟡 50–90% · 🔴 >90%");
            double? apagados = Json.Num(s, "unsafe_shutdowns");
            if (apagados.HasValue) c.R.Info("Apagados inseguros", F.N(apagados.Value, 0), "Muchos indican cortes de luz o apagados forzados");
            double? errLog = Json.Num(s, "num_err_log_entries");
            if (errLog.HasValue) c.R.Info("Entradas del registro de errores", F.N(errLog.Value, 0), "Informativo: suele ser mayor que 0 sin que haya problema");
            double? horas = Json.Num(s, "power_on_hours");
            // Hours from the NVMe log replace the earlier value before they are shown.
            if (horas.HasValue) d.Horas = horas;
            Horas(c, d, null);
        }

        private static void EvaluarWindows(Contexto c, Disco d)
        {
            Global(c, d);
            // A disk of unknown type uses the SSD temperature thresholds.
            string claveTemp = d.Tipo == "HDD" ? "hdd_temp" : d.Tipo == "NVMe" ? "nvme_temp" : "ssd_temp";
            Temperatura(c, d, claveTemp);
            // Wear is treated as percentage used. NVMe reports it directly, while an SSD shows 100
            // − Wear, so Wear 12 gives 88% remaining. HDDs skip this block.
            if (d.Tipo != "HDD" && d.Wear.HasValue)
            {
                if (d.Tipo == "NVMe") c.R.Medir("Percentage Used (desgaste)", "nvme_uso_pct", d.Wear, "%", 0, "Contador de Windows");
                else c.R.Medir("Vida restante", "ssd_vida_pct", Math.Max(0, 100 - d.Wear.Value), "%", 0, "Contador de Windows");
            }
            if (d.ErroresLectura.HasValue || d.ErroresEscritura.HasValue)
            {
                // Uncorrected read and write errors are summed under the same key as ATA attribute
                // 187.
                double e = (d.ErroresLectura ?? 0) + (d.ErroresEscritura ?? 0);
                Contador(c, d, "Errores incorregibles de lectura/escritura", "smart_incorregibles_reportados", e, "Contador de Windows");
            }
            // HDD hours are measured against a threshold, while other types show them as
            // information.
            Horas(c, d, d.Tipo == "HDD" ? "hdd_horas" : null);
            if (!d.ConSmartctl) c.R.Info("Detalle SMART", "Limitado", "Incluye smartctl.exe al compilar (carpeta tools) para ver todos los atributos SMART.");
        }

        // -------------------------------------------------- volumenes y rendimiento

        private static void Volumenes(Contexto c, List<Disco> discos)
        {
            // The Windows drive root loses its trailing backslash, for example "C:", so it can be
            // compared with the trimmed DriveInfo names.
            string unidadWindows = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd('\\');
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed, ready drives with a positive size are measured. An exception on
                    // one drive is logged and the loop continues.
                    if (di.DriveType != DriveType.Fixed || !di.IsReady || di.TotalSize <= 0) continue;
                    string nombre = di.Name.TrimEnd('\\');
                    // Example: 50 GB free of 200 GB gives 25%.
                    double libre = (double)di.AvailableFreeSpace / di.TotalSize * 100;
                    string detalle = F.Bytes(di.AvailableFreeSpace) + " libres de " + F.Bytes(di.TotalSize) + " · " + di.DriveFormat;
                    c.R.Medir("Espacio libre " + nombre, "disco_libre_pct", libre, "%", 0, detalle);
                    if (nombre.Equals(unidadWindows, StringComparison.OrdinalIgnoreCase))
                        c.R.Medir("Espacio libre en la unidad de Windows " + nombre, "disco_libre_gb_sistema", di.AvailableFreeSpace / 1e9, " GB", 1, "Windows necesita espacio para actualizaciones y memoria virtual");
                }
                catch (Exception ex) { Log.Error("Unidad " + di.Name, ex); }
            }

            // Sucio bit: indica que Windows detectó corrupción en el sistema de archivos.
            List<string> sucios = new List<string>();
            // DriveType = 3 limits the query to local disk volumes.
            List<ManagementBaseObject> vols = Wmi.Consultar(@"root\cimv2", "SELECT DriveLetter, DirtyBitSet FROM Win32_Volume WHERE DriveType = 3");
            foreach (ManagementBaseObject v in vols)
            {
                bool? s = Wmi.B(v, "DirtyBitSet");
                if (s == true) sucios.Add(Wmi.S(v, "DriveLetter") ?? "(sin letra)");
            }
            // The row is added only when the query returned volumes. An empty result means the
            // state is unknown, not clean.
            if (vols.Count > 0)
                c.R.Bool("Volúmenes marcados para reparar", sucios.Count == 0, "Ninguno", String.Join(" ", sucios.ToArray()), Estado.Critico,
                    "🟢 limpio · 🔴 marcado", sucios.Count == 0 ? "" : "Windows detectó daño en el sistema de archivos. Ejecuta chkdsk /f en esa unidad.");

            // TRIM en unidades sólidas: aviso si está desactivado.
            bool tieneSSD = false;
            // The TRIM check runs only when at least one SSD or NVMe disk is present.
            foreach (Disco d in discos) if (d.Tipo == "SSD" || d.Tipo == "NVMe") tieneSSD = true;
            if (tieneSSD)
            {
                // The registry value is read first. When it is missing, the fsutil output line for
                // NTFS is parsed instead. A value of 0 means TRIM is enabled.
                int? noTrim = Reg.Int(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification");
                if (!noTrim.HasValue)
                {
                    SalidaProceso sp = Proc.Ejecutar("fsutil.exe", "behavior query DisableDeleteNotify", 15000);
                    Match m = Regex.Match(sp.Texto, @"NTFS\s+DisableDeleteNotify\s*=\s*(\d)");
                    if (m.Success) noTrim = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                }
                if (noTrim.HasValue)
                    c.R.Bool("TRIM activo (SSD)", noTrim.Value == 0, "Sí", "No", Estado.Critico,
                        "🟢 sí · 🔴 no", noTrim.Value == 0 ? "" : "Actívalo con: fsutil behavior set DisableDeleteNotify 0");
                else c.R.NoDisp("TRIM activo (SSD)", "No se pudo consultar");
            }

            // Fragmentación: solo en discos mecánicos.
            foreach (Disco d in discos)
            {
                // Fragmentation is analysed only on HDD letters, and each letter can take up to
                // 120 s.
                if (d.Tipo == "HDD")
                    foreach (string letra in d.Letras)
                    {
                        double? frag = Fragmentacion(letra);
                        if (frag.HasValue) c.R.Medir("Fragmentación " + letra, "fragmentacion_hdd_pct", frag, "%", 0, "Disco mecánico: desfragmentar mejora el rendimiento");
                        else c.R.NoDisp("Fragmentación " + letra, "El análisis no respondió a tiempo", "fragmentacion_hdd_pct", "%");
                    }
            }
        }

        // WMI puede tardar; se ejecuta en un hilo con límite de 120 s.
        private static double? Fragmentacion(string letra)
        {
            // The worker thread writes the result and this thread reads it after Join. On timeout
            // the method returns null, and the thread keeps running as a background thread, so it
            // does not keep the process alive.
            double? resultado = null;
            Thread t = new Thread(delegate()
            {
                try
                {
                    List<ManagementBaseObject> vols = Wmi.Consultar(@"root\cimv2", "SELECT * FROM Win32_Volume WHERE DriveLetter = '" + letra + "'");
                    foreach (ManagementBaseObject v in vols)
                    {
                        ManagementObject vol = v as ManagementObject;
                        if (vol == null) continue;
                        // DefragAnalysis returns its analysis in an output parameter of the same
                        // name. File fragmentation is preferred and total fragmentation is the
                        // fallback. If several volumes match, the last one wins.
                        ManagementBaseObject r = Wmi.P(vol.InvokeMethod("DefragAnalysis", null, null), "DefragAnalysis") as ManagementBaseObject;
                        double? pct = Wmi.D(r, "FilePercentFragmentation");
                        if (!pct.HasValue) pct = Wmi.D(r, "TotalPercentFragmentation");
                        resultado = pct;
                    }
                }
                catch (Exception ex) { Log.Error("DefragAnalysis " + letra, ex); }
            });
            t.IsBackground = true;
            t.Start();
            if (!t.Join(120000)) return null;
            return resultado;
        }

        private static void Rendimiento(Contexto c, List<Disco> discos)
        {
            // Two raw samples taken 2 s apart allow latency to be computed from the change in
            // cumulative counters over that pause.
            List<ManagementBaseObject> muestra = Wmi.Consultar(@"root\cimv2",
                "SELECT Name, AvgDisksecPerTransfer, AvgDisksecPerTransfer_Base, Frequency_PerfTime " +
                "FROM Win32_PerfRawData_PerfDisk_PhysicalDisk");
            List<ManagementBaseObject> ocio = Wmi.Rendimiento("SELECT Name, PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk");
            Thread.Sleep(2000);
            List<ManagementBaseObject> muestra2 = Wmi.Consultar(@"root\cimv2",
                "SELECT Name, AvgDisksecPerTransfer, AvgDisksecPerTransfer_Base, Frequency_PerfTime " +
                "FROM Win32_PerfRawData_PerfDisk_PhysicalDisk");
            ocio = Wmi.Consultar(@"root\cimv2", "SELECT Name, PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk");

            foreach (ManagementBaseObject mo in muestra2)
            {
                string nombre = Wmi.S(mo, "Name") ?? "";
                // The _Total instance is skipped so only individual disks are reported.
                if (nombre == "_Total") continue;
                ManagementBaseObject ant = null;
                foreach (ManagementBaseObject a in muestra) if (Wmi.S(a, "Name") == nombre) ant = a;
                // Instance names start with the disk number, for example "0 C:" for disk 0, which
                // picks the HDD or SSD threshold. A name without a leading number leaves d null
                // and uses the SSD key.
                Match m = Regex.Match(nombre, @"^(\d+)");
                Disco d = null;
                int num;
                if (m.Success && int.TryParse(m.Groups[1].Value, out num))
                    foreach (Disco x in discos) if (x.Numero == num) d = x;
                string o = "Disco " + nombre;
                string clave = d != null && d.Tipo == "HDD" ? "disco_respuesta_ms_hdd" : "disco_respuesta_ms_ssd";
                if (ant != null)
                {
                    double? t1 = Wmi.D(ant, "AvgDisksecPerTransfer");
                    double? t2 = Wmi.D(mo, "AvgDisksecPerTransfer");
                    double? b1 = Wmi.D(ant, "AvgDisksecPerTransfer_Base");
                    double? b2 = Wmi.D(mo, "AvgDisksecPerTransfer_Base");
                    double? f = Wmi.D(mo, "Frequency_PerfTime");
                    if (t1.HasValue && t2.HasValue && b1.HasValue && b2.HasValue && f.HasValue && f.Value > 0)
                    {
                        double base0 = b2.Value - b1.Value;
                        if (base0 > 0)
                        {
                            // Example: a time delta of 4,000,000 ticks at a frequency of
                            // 10,000,000 is 0.4 s. Divided by 200 transfers, that gives 2 ms.
                            double ms = (t2.Value - t1.Value) / f.Value / base0 * 1000;
                            c.R.Medir("Tiempo de respuesta medio · " + o, clave, ms, " ms", 2, F.N(base0, 0) + " operaciones medidas en reposo" + (d == null ? "" : " · " + d.Tipo));
                        }
                        else c.R.Info("Tiempo de respuesta medio · " + o, "Sin actividad", "No hubo lecturas ni escrituras durante la medición. " + c.U.Rango(clave, " ms"));
                    }
                }
                foreach (ManagementBaseObject i in ocio)
                    if (Wmi.S(i, "Name") == nombre)
                    {
                        double? idle = Wmi.D(i, "PercentIdleTime");
                        // Active time is 100 − idle, with idle clamped to 0–100. For example, idle
                        // 97 gives 3%.
                        if (idle.HasValue) c.R.Medir("Tiempo activo en reposo · " + o, "disco_activo_reposo_pct", Math.Max(0, 100 - Math.Min(100, idle.Value)), "%", 0, "~100% constante sin programas abiertos indica un disco lento o con problemas");
                    }
            }
        }

        private static string NombreEvento(int id)
        {
            switch (id)
            {
                case 7: return "bloque dañado (7)";
                case 11: return "error del controlador (11)";
                case 51: return "error de paginación (51)";
                case 153: return "reintento de E/S (153)";
                default: return "evento " + id;
            }
        }

        private static string Desglose(Dictionary<string, int> mapa)
        {
            List<KeyValuePair<string, int>> v = new List<KeyValuePair<string, int>>(mapa);
            // Entries are sorted by count, highest first, and only the top six are joined, for
            // example "Disco 0 … ×5 · Disco 1 … ×2".
            v.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value.CompareTo(a.Value); });
            List<string> partes = new List<string>();
            for (int i = 0; i < v.Count && i < 6; i++) partes.Add(v[i].Key + " ×" + v[i].Value);
            return String.Join(" · ", partes.ToArray());
        }

        private static void Sumar(Dictionary<string, int> mapa, string k)
        {
            // Increments an existing key or starts a new key at 1.
            mapa[k] = mapa.ContainsKey(k) ? mapa[k] + 1 : 1;
        }

        // Errores de disco en el registro de Sistema, agrupados por unidad. Los de memorias USB
        // o de discos que ya no están conectados se cuentan aparte de los discos internos.
        private static void EventosDisco(Contexto c, List<Disco> discos)
        {
            int dias = c.DiasEventos;
            string metrica = "Errores de disco en discos internos (últimos " + dias + " días)";
            // Reads events 7, 11, 51 and 153 from the disk providers for the last c.DiasEventos
            // days. A null result means the log could not be read, and an empty list means no
            // errors.
            List<EventoInfo> errores = Eventos.Leer("System",
                Eventos.XPath(new string[] { "disk", "Disk" }, new int[] { 7, 11, 51, 153 }, dias), 20000, true);
            if (errores == null)
                c.R.NoDisp(metrica, "No se pudo leer el registro de Sistema", "disco_errores_eventos", "");
            else
            {
                Dictionary<string, int> porConfirmado = new Dictionary<string, int>();
                Dictionary<string, int> porSondeo = new Dictionary<string, int>();
                int confirmados = 0;
                int sondeados = 0;
                foreach (EventoInfo ev in errores)
                {
                    // The disk number is taken from the first "HarddiskN" in the event XML.
                    Match m = Regex.Match(ev.Xml ?? "", @"Harddisk(\d+)", RegexOptions.IgnoreCase);
                    Disco d = null;
                    if (m.Success)
                    {
                        int num = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        foreach (Disco x in discos) if (x.Numero.HasValue && x.Numero.Value == num) d = x;
                    }
                    string clave;
                    bool soporte;
                    // Three cases: a known disk counts as removable only if it is USB; a number
                    // with no matching disk is always removable; and no number at all counts as
                    // internal.
                    if (d != null)
                    {
                        clave = "Disco " + d.Numero + " " + d.Modelo + (d.Letras.Count > 0 ? " " + String.Join(" ", d.Letras.ToArray()) : "");
                        soporte = d.EsUsb;
                    }
                    else if (m.Success)
                    {
                        clave = "Harddisk" + m.Groups[1].Value + " (ya no está conectado o no es un disco)";
                        soporte = true;
                    }
                    else { clave = "dispositivo sin identificar"; soporte = false; }
                    // The key joins the device and the event name, so each device and event pair
                    // is counted separately.
                    clave = clave + " — " + NombreEvento(ev.Id);
                    if (soporte) { sondeados++; Sumar(porSondeo, clave); }
                    else { confirmados++; Sumar(porConfirmado, clave); }
                }
                // Only internal errors are measured against the threshold. Removable ones are
                // shown as information.
                c.R.Medir(metrica, "disco_errores_eventos", confirmados, "", 0,
                    confirmados > 0
                        ? Desglose(porConfirmado) + ". Si se repiten en el disco de Windows, respalda y revisa cable, puerto y SMART."
                        : "Eventos 7 (bloque dañado), 11 (error del controlador), 51 (error de paginación) y 153 (reintento de E/S)");
                if (sondeados > 0)
                    c.R.Info("Errores en memorias USB u otros dispositivos (últimos " + dias + " días)", sondeados.ToString(),
                        Desglose(porSondeo) + ". No afectan a los discos internos: suelen deberse a memorias USB, lectores de tarjetas o a desconectar sin expulsar.");
            }

            string metrica2 = "Errores del sistema de archivos NTFS (últimos " + dias + " días)";
            List<EventoInfo> ntfs = Eventos.Leer("System",
                Eventos.XPath(new string[] { "Ntfs", "Microsoft-Windows-Ntfs" }, new int[] { 55, 98 }, dias, new int[] { 1, 2, 3 }),
                5000, true);
            if (ntfs == null)
                c.R.NoDisp(metrica2, "No se pudo leer el registro de Sistema", "ntfs_errores", "");
            else
            {
                // Maps each volume GUID path, without its trailing backslash, to its letter and
                // label, or to a description for a partition without a letter.
                Dictionary<string, string> volumenes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementBaseObject v in Wmi.Consultar(@"root\cimv2", "SELECT DeviceID, DriveLetter, Label FROM Win32_Volume"))
                {
                    string gu = (Wmi.S(v, "DeviceID") ?? "").TrimEnd('\\');
                    if (gu.Length == 0) continue;
                    string letra = Wmi.S(v, "DriveLetter");
                    string rotulo = Wmi.S(v, "Label");
                    volumenes[gu] = !String.IsNullOrEmpty(letra)
                        ? letra + (String.IsNullOrEmpty(rotulo) ? "" : " (" + rotulo + ")")
                        : "partición sin letra" + (String.IsNullOrEmpty(rotulo) ? " (sistema o recuperación)" : " \"" + rotulo + "\"");
                }
                Dictionary<string, int> porUnidad = new Dictionary<string, int>();
                foreach (EventoInfo ev in ntfs)
                {
                    // The volume comes from the DriveName or VolumeName data field. A known GUID
                    // is turned into readable text, and an unknown volume GUID is described as
                    // disconnected.
                    string unidad = Eventos.Dato(ev.Xml, "DriveName") ?? Eventos.Dato(ev.Xml, "VolumeName");
                    if (!String.IsNullOrEmpty(unidad))
                    {
                        string legible;
                        if (volumenes.TryGetValue(unidad.TrimEnd('\\'), out legible)) unidad = legible;
                        else if (unidad.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)) unidad = "unidad ya desconectada (probablemente una memoria USB)";
                    }
                    if (String.IsNullOrEmpty(unidad))
                    {
                        // As a last resort, the first capital letter followed by a colon anywhere
                        // in the XML is used.
                        Match m = Regex.Match(ev.Xml ?? "", @"\b([A-Z]:)");
                        unidad = m.Success ? m.Groups[1].Value : "unidad sin identificar";
                    }
                    Sumar(porUnidad, unidad + " (evento " + ev.Id + ")");
                }
                // The measured total includes every NTFS event, identified or not.
                c.R.Medir(metrica2, "ntfs_errores", ntfs.Count, "", 0,
                    ntfs.Count > 0
                        ? Desglose(porUnidad) + ". Ejecuta chkdsk /scan en esa unidad; si es una memoria USB, suele bastar con expulsarla siempre antes de retirarla."
                        : "Eventos 55 y 98 con nivel de advertencia o error");
            }
        }
    }
}
