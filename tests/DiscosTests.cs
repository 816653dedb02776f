/*
 * Builds a fake machine from MSFT_PhysicalDisk rows and per-device smartctl JSON, runs
 * ChequeoDiscos through Revisar and checks the rows it reports for each disk. The helpers Windows,
 * Attr, Ata and Nvme assemble JSON text with single quotes; Equipo writes the WMI rows, a
 * scan.json that lists every device, and each device's output with single quotes turned into
 * double quotes. Fila then finds a row by the prefixes of its category and metric. Each test keeps
 * the machine inside a using block for the duration of its checks.
 */
using System;
using System.Linq;
using SaludPC;
using Xunit;

// SMART con smartctl (stubs/tools/smartctl.exe junto al programa) sobre los discos de WMI.
public class DiscosTests
{
    // Disco de MSFT_PhysicalDisk: BusType 17 = NVMe, 11 = SATA; MediaType 3 = HDD, 4 = SSD.
    static string Windows(int id, string modelo, string serie, long tam, int bus, int medio)
    {
        // Example: Windows(0, "NVMe A", "N1", 1000204886016, 17, 4) yields a row whose DeviceId is
        // the string '0' while Size, BusType and MediaType stay numbers.
        return "{'DeviceId':'" + id + "','FriendlyName':'" + modelo + "','SerialNumber':'" + serie + "','Size':" + tam + ",'BusType':" + bus + ",'MediaType':" + medio + "}";
    }

    static string Attr(int id, string nombre, int valor, int umbral, long raw, string cuando = "")
    {
        // worst always equals value, when_failed is empty unless given, and the raw count sits
        // under raw.value, so Attr(5, "Reallocated_Sector_Ct", 5, 10, 300) is an attribute whose
        // normalized value 5 is at or below its threshold 10.
        return "{'id':" + id + ",'name':'" + nombre + "','value':" + valor + ",'worst':" + valor + ",'thresh':" + umbral + ",'when_failed':'" + cuando + "','raw':{'value':" + raw + "}}";
    }

    static string Ata(string modelo, string serie, long tam, int rpm, string extra, params string[] attrs)
    {
        // extra is spliced in with a leading comma only when it is not empty, so passing "" still
        // leaves valid JSON.
        return "{'device':{'protocol':'ATA'},'model_name':'" + modelo + "','serial_number':'" + serie + "','user_capacity':{'bytes':" + tam + "},'rotation_rate':" + rpm +
            (extra == "" ? "" : "," + extra) + ",'ata_smart_attributes':{'table':[" + string.Join(",", attrs) + "]}}";
    }

    static string Nvme(string modelo, string serie, long tam, string log)
    {
        // smart_status always passes here; log is only the inner body of
        // nvme_smart_health_information_log, so a test lists just the health fields it needs.
        return "{'device':{'protocol':'NVMe'},'model_name':'" + modelo + "','serial_number':'" + serie + "','user_capacity':{'bytes':" + tam + "},'smart_status':{'passed':true}," +
            "'nvme_smart_health_information_log':{" + log + "}}";
    }

    /// <summary>El equipo: discos de Windows y, por cada dispositivo de smartctl, su nombre y su salida.</summary>
    static EquipoPrueba Equipo(string[] windows, params string[] dispositivos)
    {
        EquipoPrueba e = new EquipoPrueba().Wmi(@"{'root\\Microsoft\\Windows\\Storage': {'MSFT_PhysicalDisk': [" + string.Join(",", windows) + "]}}");
        // dispositivos alternates device name and smartctl output, so each pair fills one scan
        // entry.
        string[] scan = new string[dispositivos.Length / 2];
        for (int i = 0; i < dispositivos.Length; i += 2)
        {
            // Names starting with nvme get type nvme and all others sat: "sda" becomes
            // {'name':'/dev/sda','type':'sat'}.
            scan[i / 2] = "{'name':'/dev/" + dispositivos[i] + "','type':'" + (dispositivos[i].StartsWith("nvme") ? "nvme" : "sat") + "'}";
            e.Archivo("smartctl/" + dispositivos[i] + ".json", dispositivos[i + 1].Replace('\'', '"'));
        }
        return e.Archivo("smartctl/scan.json", ("{'devices':[" + string.Join(",", scan) + "]}").Replace('\'', '"'));
    }

    static Contexto Revisar(string dirReportes = null)
    {
        Contexto c = Comun.Contexto(dirReportes);
        // Bajo Mono la carpeta de Windows está vacía: la parte de volúmenes se detiene en Path.GetPathRoot.
        try { ChequeoDiscos.Ejecutar(c); } catch (ArgumentException) { }
        return c;
    }

    static Resultado Fila(Contexto c, string disco, string metrica)
    {
        // Matching by prefix lets "Disco 0" find categories such as "Disco 0: …" and lets a metric
        // omit its suffix; the first match wins.
        Resultado r = c.R.Resultados.FirstOrDefault(x => x.Categoria.StartsWith(disco) && x.Metrica.StartsWith(metrica));
        Assert.True(r != null, "Falta " + metrica + " en " + disco);
        return r;
    }

    [Fact]
    public void SmartDeCadaDisco()
    {
        using (Equipo(new[] { Windows(0, "NVMe A", "N1", 1000204886016, 17, 4), Windows(1, "SSD B", "S1", 500107862016, 11, 4), Windows(2, "HDD C", "H1", 2000398934016, 11, 3) },
            "nvme0", Nvme("NVMe A", "N1", 1000204886016, "'critical_warning':0,'temperature':75,'available_spare':8,'available_spare_threshold':10,'percentage_used':40,'media_errors':0,'warning_temp_time':30,'critical_comp_time':0,'power_on_hours':1000"),
            "sda", Ata("SSD B", "S1", 500107862016, 0, "'smart_status':{'passed':false},'temperature':{'current':30}",
                Attr(5, "Reallocated_Sector_Ct", 5, 10, 300), Attr(231, "SSD_Life_Left", 87, 0, 87)),
            "sdb", Ata("HDD C", "H1", 2000398934016, 7200, "'smart_status':{'passed':true},'temperature':{'current':50},'power_on_time':{'hours':45000}",
                Attr(5, "Reallocated_Sector_Ct", 100, 10, 3), Attr(197, "Current_Pending_Sector", 100, 0, 0))))
        {
            Contexto c = Revisar();
            // All three WMI disks matched a smartctl device, so each identification row names
            // smartctl as its source.
            Assert.Equal(3, c.R.Resultados.Count(r => r.Metrica == "Identificación" && r.Detalle.EndsWith("Datos: smartctl")));

            // Disk 0 trace: temperature 75 is critical, available_spare 8 is under its threshold
            // 10, warning_temp_time 30 raises a warning, and 1000 power-on hours print as "1,000
            // h" with a comma separator.
            Assert.Equal(Estado.Ok, Fila(c, "Disco 0", "Critical Warning").Estado);
            Assert.Equal(Estado.Critico, Fila(c, "Disco 0", "Temperatura").Estado);
            Assert.Equal(Estado.Critico, Fila(c, "Disco 0", "Available Spare").Estado);
            Assert.Equal("40%", Fila(c, "Disco 0", "Percentage Used").Valor);
            Assert.Equal(Estado.Aviso, Fila(c, "Disco 0", "Tiempo en temperatura").Estado);
            Assert.Equal("1,000 h", Fila(c, "Disco 0", "Horas encendido").Valor);

            // Disk 1 has smart_status passed false and attribute 5 at value 5 against threshold
            // 10, so the under-threshold row is critical and names the attribute in hex as 05;
            // attribute 231 at value 87 becomes 87% life left.
            Assert.Equal("FAILED", Fila(c, "Disco 1", "Estado SMART global").Valor);
            Resultado bajo = Fila(c, "Disco 1", "Atributos bajo el umbral");
            Assert.Equal(Estado.Critico, bajo.Estado);
            Assert.Equal("El disco está fallando: 05 Reallocated_Sector_Ct (5 ≤ 10)", bajo.Detalle);
            Assert.Equal("87%", Fila(c, "Disco 1", "Vida restante").Valor);
            Assert.Equal("30 °C", Fila(c, "Disco 1", "Temperatura").Valor);

            // Disk 2 is the spinning drive: 3 reallocated sectors warn, 0 pending sectors
            // (attribute 197, C5 in hex) are fine, 50 °C warns and 45000 hours is critical.
            Assert.Equal(Estado.Aviso, Fila(c, "Disco 2", "05 Sectores reasignados").Estado);
            Assert.Equal(Estado.Ok, Fila(c, "Disco 2", "C5 Sectores pendientes").Estado);
            Assert.Equal(Estado.Aviso, Fila(c, "Disco 2", "Temperatura").Estado);
            Assert.Equal(Estado.Critico, Fila(c, "Disco 2", "Horas encendido").Estado);
        }
    }

    [Fact]
    public void HistorialSmartEntreDosEjecuciones()
    {
        string[] windows = { Windows(0, "HDD C", "H1", 2000398934016, 11, 3) };
        string dir = null;
        using (Equipo(windows, "sda", Ata("HDD C", "H1", 2000398934016, 7200, "", Attr(5, "Reallocated_Sector_Ct", 100, 10, 3), Attr(188, "Command_Timeout", 100, 0, 1))))
        {
            Contexto c = Revisar();
            dir = c.DirReportes;
            Assert.Contains("Primer reporte de este disco", Fila(c, "Disco 0", "05 Sectores reasignados").Detalle);
            // Saving the history before the machine is disposed, and keeping dir outside the
            // block, is what lets the second run compare 3 with 5.
            c.Hist.Guardar();
        }
        using (Equipo(windows, "sda", Ata("HDD C", "H1", 2000398934016, 7200, "", Attr(5, "Reallocated_Sector_Ct", 100, 10, 5), Attr(188, "Command_Timeout", 100, 0, 1))))
        {
            Contexto c = Revisar(dir);
            // 5 sigue por debajo del rojo (10), pero hdd_05_reasignados es rojo_si_aumenta.
            Resultado reasignados = Fila(c, "Disco 0", "05 Sectores reasignados");
            Assert.Equal(Estado.Critico, reasignados.Estado);
            Assert.Contains("Aumentó de 3 a 5 desde el reporte del ", reasignados.Detalle);
            // Attribute 188 shows as BC in hex; its raw count 1 did not change, yet the row still
            // warns.
            Resultado timeouts = Fila(c, "Disco 0", "BC Timeouts de comando");
            Assert.Equal(Estado.Aviso, timeouts.Estado);
            Assert.Contains("Sin cambios desde el reporte del ", timeouts.Detalle);
        }
    }

    [Fact]
    public void EmparejaPorSerieYPorModeloYTamano()
    {
        using (Equipo(new[] { Windows(0, "Samsung SSD 970 EVO 500GB", "0025_3852_91B4_5C21.", 500107862016, 17, 4), Windows(1, "WDC WD10EZEX", "WD-WCC6Y0ABCDEF", 1000204886016, 11, 3),
                              Windows(2, "KINGSTON SA400S37240G", "50026B7782A1B2C3", 240057409536, 11, 4), Windows(3, "KINGSTON SA400S37240G", "50026B7782A1B2C4", 240057409536, 11, 4) },
            // Otra serie, mismo modelo y tamaño (a menos de 1%): el disco 0.
            "nvme0", Nvme("Samsung SSD 970 EVO 500GB", "S466NX0M123456", 500107862016, "'critical_warning':0"),
            // La serie de Windows contiene la de smartctl: el disco 1.
            "sda", Ata("WDC WD10EZEX-08WN4A0", "WCC6Y0ABCDEF", 1000204886016, 7200, "", Attr(9, "Power_On_Hours", 100, 0, 10)),
            // Dos discos iguales: no se adivina, queda como un disco aparte.
            "sdb", Ata("KINGSTON SA400S37240G", "NOCOINCIDE", 240057409536, 0, "", Attr(9, "Power_On_Hours", 100, 0, 10))))
        {
            Contexto c = Revisar();
            var id = c.R.Resultados.Where(r => r.Metrica == "Identificación").ToList();
            // Five identification rows: the four WMI disks plus sdb, which matched none of them
            // and is reported on its own.
            Assert.Equal(5, id.Count);
            Assert.EndsWith("Datos: smartctl", id.Single(r => r.Categoria.StartsWith("Disco 0:")).Detalle);
            // The row is found by the serial in its detail and takes its model name from smartctl,
            // not from the WMI FriendlyName.
            Assert.StartsWith("Disco 1: WDC WD10EZEX-08WN4A0", id.Single(r => r.Detalle.Contains("WCC6Y0ABCDEF")).Categoria);
            Assert.EndsWith("Datos: Windows", id.Single(r => r.Categoria.StartsWith("Disco 2:")).Detalle);
            Assert.EndsWith("Datos: Windows", id.Single(r => r.Categoria.StartsWith("Disco 3:")).Detalle);
            // The unmatched device comes last and its category carries no disk number.
            Assert.StartsWith("Disco: KINGSTON SA400S37240G (SSD", id[4].Categoria);
        }
    }

    [Fact]
    public void AtributosDeDesgasteYDeReserva()
    {
        using (Equipo(new[] { Windows(0, "SSD X", "X1", 256060514304, 11, 4), Windows(1, "SSD Y", "Y1", 256060514304, 11, 4) },
            "sda", Ata("SSD X", "X1", 256060514304, 0, "",
                Attr(169, "Unknown_Attribute", 100, 0, 0), Attr(202, "Percent_Lifetime_Remain", 0, 0, 100), Attr(233, "Media_Wearout_Indicator", 97, 0, 0),
                Attr(173, "Wear_Leveling_Count", 50, 0, 900), Attr(170, "Unknown_Attribute", 100, 0, 0), Attr(180, "Unused_Rsvd_Blk_Cnt_Tot", 95, 10, 2000),
                Attr(241, "Total_LBAs_Written", 100, 0, 2000000000)),
            "sdb", Ata("SSD Y", "Y1", 256060514304, 0, "", Attr(232, "Available_Reservd_Space", 5, 10, 5), Attr(241, "Host_Writes_32MiB", 100, 0, 2000))))
        {
            Contexto c = Revisar();
            // Del desgaste cuenta el primero de 231, 169, 202, 233, 177, 173 con un nombre de vida y un valor de 1 a 100.
            Resultado vida = Fila(c, "Disco 0", "Vida restante");
            // In disk 0, 169 has a name that is not a life name and 202 has value 0, outside 1 to
            // 100, so 233 (E9) with value 97 is the one used.
            Assert.Equal("97%", vida.Valor);
            Assert.Equal("E9 Media_Wearout_Indicator (valor normalizado)", vida.Detalle);
            Assert.Equal("95", Fila(c, "Disco 0", "Bloques de reserva (B4)").Valor);
            // Attribute 241 named Total_LBAs_Written with raw 2,000,000,000 shows as 1 TB.
            Assert.Equal("1 TB", Fila(c, "Disco 0", "Datos escritos").Valor);

            // Disk 1 has none of the wear attributes; attribute 232 (E8) at value 5 is under its
            // threshold 10 and is critical.
            Assert.Equal(Estado.NoDisponible, Fila(c, "Disco 1", "Vida restante").Estado);
            Resultado reserva = Fila(c, "Disco 1", "Bloques de reserva (E8)");
            Assert.Equal(Estado.Critico, reserva.Estado);
            Assert.Equal("Por debajo del umbral del fabricante (10)", reserva.Detalle);
            // 241 en otra unidad que no son LBA: no se usa.
            Assert.Equal(Estado.NoDisponible, Fila(c, "Disco 1", "Datos escritos").Estado);
        }
    }

    /// <summary>
    /// critical_warning is a bit field as in the NVMe specification: 5 sets bits 0 and 2 (spare,
    /// reliability), 26 sets bits 1, 3 and 4 (temperature, read only, volatile memory backup);
    /// without the field, the global status row is Ok because Nvme always reports smart_status
    /// passed.
    /// </summary>
    [Theory]
    [InlineData("'critical_warning':0", "Critical Warning", Estado.Ok, "")]
    [InlineData("'critical_warning':5", "Critical Warning", Estado.Critico, "Alerta del propio disco: reserva por debajo del umbral, confiabilidad degradada. Respalda tus datos.")]
    [InlineData("'critical_warning':26", "Critical Warning", Estado.Critico, "Alerta del propio disco: temperatura fuera de rango, disco en modo solo lectura, falla de la memoria de respaldo. Respalda tus datos.")]
    [InlineData("'temperature':40", "Estado SMART global", Estado.Ok, "")]
    public void BitsDelCriticalWarningNvme(string log, string metrica, Estado estado, string detalle)
    {
        using (Equipo(new[] { Windows(0, "NVMe A", "N1", 1000204886016, 17, 4) }, "nvme0", Nvme("NVMe A", "N1", 1000204886016, log)))
        {
            Resultado r = Fila(Revisar(), "Disco 0", metrica);
            Assert.Equal(estado, r.Estado);
            Assert.Equal(detalle, r.Detalle);
        }
    }
}
