/*
 * Each test writes a fake machine with EquipoPrueba, as WMI classes by namespace, event logs or
 * tool outputs, builds a context with Comun.Contexto, runs one section's Ejecutar and checks the
 * Valor, Estado and Detalle of the rows it adds. Events carry HaceHoras, so their age relative to
 * now decides whether a window such as 30 days counts them. Fields that other sections or sensors
 * would fill, such as the processor name, load results, voltages or TieneBateria, are set by hand
 * before the run.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SaludPC;
using Xunit;

// Cada sección sobre un wmi.json y un eventos.json propios, a través de su Ejecutar.
public class SeccionesTests
{
    /// <summary>
    /// Provider of the WHEA-Logger events, spliced into the event JSON of several tests.
    /// </summary>
    const string Whea = "'Proveedor':'Microsoft-Windows-WHEA-Logger'";

    [Fact]
    public void Inventario()
    {
        // PCSystemType 1 with chassis types 3 and 10, no Win32_Battery rows, two memory arrays and
        // one adapter with IP disabled.
        using (new EquipoPrueba().Wmi(@"{'root\\cimv2': {
            'Win32_ComputerSystem': [{'Manufacturer':'Lenovo','Model':'ThinkPad T14','PCSystemType':1}],
            'Win32_SystemEnclosure': [{'ChassisTypes':[3,10]}],
            'Win32_Processor': [{'Name':'AMD Ryzen 7 PRO 7840U','NumberOfCores':8,'NumberOfLogicalProcessors':16,'MaxClockSpeed':3301}],
            'Win32_PhysicalMemory': [{'Capacity':17179869184,'SMBIOSMemoryType':35,'DeviceLocator':'DIMM 0'}],
            'Win32_PhysicalMemoryArray': [{'MemoryDevices':2,'Use':3},{'MemoryDevices':1,'Use':7}],
            'Win32_NetworkAdapterConfiguration': [{'Description':'Wi-Fi','IPEnabled':true,'IPAddress':['10.0.0.5']},{'Description':'Apagado','IPEnabled':false}]}}"))
        {
            Contexto c = Comun.Contexto();
            SaludPC.Inventario.Ejecutar(c);
            // El chasis 10 (notebook) basta para tomarlo como portátil aunque no tenga batería.
            Assert.True(c.EsLaptop);
            Assert.False(c.TieneBateria);
            Assert.Equal(8, c.CpuNucleos);
            Assert.Equal(3301, c.CpuBaseMHz);
            Assert.Equal("Portátil", Comun.Fila(c, "Tipo de equipo").Valor);
            // 17179869184 bytes over 10^9 is 17.18, shown as 17.2 GB; SMBIOSMemoryType 35 is
            // LPDDR5 in the SMBIOS tables.
            Assert.Equal("17.2 GB LPDDR5", Comun.Fila(c, "Memoria RAM").Valor);
            // Only the array with Use 3 counts, giving 2 slots; the array with Use 7 would
            // otherwise add a third.
            Assert.Equal("1 módulo(s) · 1 de 2 ranuras ocupadas", Comun.Fila(c, "Memoria RAM").Detalle);
            // The adapter with IPEnabled false gets no row.
            Assert.Single(c.R.Resultados, r => r.Metrica == "Adaptador de red");
            Assert.StartsWith("IP: 10.0.0.5", Comun.Fila(c, "Adaptador de red").Detalle);
        }
    }

    [Fact]
    public void Procesador()
    {
        using (new EquipoPrueba()
            .Wmi(@"{'root\\cimv2': {'Win32_PerfFormattedData_PerfOS_Processor': [{'Name':'0','PercentProcessorTime':90},{'Name':'_Total','PercentProcessorTime':22}],
                'Win32_PerfFormattedData_PerfOS_System': [{'ProcessorQueueLength':12}]}}")
            .Eventos("{'System': [{'Id':18," + Whea + ",'Nivel':2,'HaceHoras':5},{'Id':19," + Whea + ",'HaceHoras':900}]}"))
        {
            // Idle readings are taken before the context is built and passed to Ejecutar as its
            // last two arguments.
            double?[] reposo = ChequeoCpu.MedirReposo();
            Contexto c = Comun.Contexto();
            c.CpuNombre = "AMD Ryzen 9 7950X";
            c.CpuNucleos = 4;
            c.Carga = new ResultadoCarga { Hecha = true, Segundos = 60, TempMax = 96, FraccionEnTj = 0.2, DistTjMin = 1 };
            ChequeoCpu.Ejecutar(c, reposo[0], reposo[1]);
            // The _Total instance gives 22%; the per-core 90% is not used.
            Assert.Equal("22%", Comun.Fila(c, "Uso en reposo").Valor);
            Assert.Equal(Estado.Aviso, Comun.Fila(c, "Cola del procesador").Estado);
            // A queue of 12 over the 4 cores set above is 3 per core, enough for a warning.
            Assert.Equal("3", Comun.Fila(c, "Cola del procesador").Valor);
            // 96 °C es rojo, pero este procesador está hecho para llegar ahí y no se quedó en TjMax.
            Resultado carga = Comun.Fila(c, "Temperatura en carga");
            Assert.Equal(Estado.Aviso, carga.Estado);
            Assert.Contains("diseñado para llegar", carga.Detalle);
            // A fraction of 0.2 of the test at TjMax reads as occasional throttling.
            Assert.Equal("Ocasional", Comun.Fila(c, "Throttling").Valor);
            // El WHEA 19 tiene más de 30 días: no cuenta.
            Resultado whea = Comun.Fila(c, "Errores de hardware WHEA (");
            Assert.Equal(Estado.Critico, whea.Estado);
            // Event 18, five hours old and at level 2, is the one fatal error; 900 hours is 37.5
            // days.
            Assert.Equal("1 fatales, 0 corregidos", whea.Valor);
        }
    }

    [Theory]
    [InlineData("AMD Ryzen 9 7950X", true)]
    [InlineData("AMD Ryzen 7 PRO 7840U", true)]
    [InlineData("13th Gen Intel(R) Core(TM) i7-13700K", true)]
    [InlineData("Intel(R) Core(TM) Ultra 7 155H", true)]
    [InlineData("12th Gen Intel(R) Core(TM) i5-12600K", false)]
    [InlineData("AMD Ryzen 5 5600X", false)]
    public void ProcesadoresHechosParaIrCalientes(string nombre, bool caliente)
    {
        // Per the cases, the Ryzen 7950X and 7840U, Intel 13th Gen and Core Ultra are expected to
        // run hot by design, while 12th Gen and Ryzen 5600X are not.
        Assert.Equal(caliente, ChequeoCpu.CalienteDiseno(nombre));
    }

    [Fact]
    public void ReglasDelProcesador()
    {
        using (EquipoPrueba e = new EquipoPrueba().Eventos("{'System': [{'Id':19," + Whea + ",'HaceHoras':1},{'Id':19," + Whea + ",'HaceHoras':2},{'Id':19," + Whea + ",'HaceHoras':3}]}"))
        {
            Contexto c = Comun.Contexto();
            c.CpuNombre = "AMD Ryzen 9 7950X";
            c.CpuBaseMHz = 4500;
            // Media prueba en TjMax y la frecuencia por debajo de la base: no se suaviza.
            c.Carga = new ResultadoCarga { Hecha = true, Segundos = 60, TempMax = 96, FraccionEnTj = 0.6, DistTjMin = 0, ClockProm = 3600 };
            ChequeoCpu.Ejecutar(c, null, null);
            // With 0.6 of the test at TjMax, distance 0 and an average of 3600 MHz under the 4500
            // MHz base, 96 °C stays critical and throttling is constant.
            Assert.Equal(Estado.Critico, Comun.Fila(c, "Temperatura en carga").Estado);
            Assert.Equal("Constante", Comun.Fila(c, "Throttling").Valor);
            Resultado corregidos = Comun.Fila(c, "Errores de hardware WHEA corregidos");
            Assert.Equal("3", corregidos.Valor);
            // Three corrected WHEA 19 events within three hours are already critical.
            Assert.Equal(Estado.Critico, corregidos.Estado);

            // Un registro que no se puede leer no es lo mismo que "sin eventos".
            e.Eventos("{'Application': []}");
            c = Comun.Contexto();
            ChequeoCpu.Ejecutar(c, null, null);
            Assert.Equal(Estado.NoDisponible, Comun.Fila(c, "Errores de hardware WHEA").Estado);
            Assert.Equal("No se pudo leer el registro de Sistema", Comun.Fila(c, "Errores de hardware WHEA").Detalle);
        }
    }

    [Fact]
    public void MemoriaRam()
    {
        using (new EquipoPrueba()
            .Wmi(@"{'root\\cimv2': {'Win32_OperatingSystem': [{'TotalVisibleMemorySize':16000000,'FreePhysicalMemory':4000000}],
                'Win32_PerfFormattedData_PerfOS_Memory': [{'PercentCommittedBytesInUse':91,'CommittedBytes':29000000000,'CommitLimit':32000000000,'PagesPersec':100}],
                'Win32_PhysicalMemory': [{'Manufacturer':'Kingston','PartNumber':'A','Speed':3200,'ConfiguredClockSpeed':3200,'Capacity':8589934592},
                                         {'Manufacturer':'Crucial','PartNumber':'B','Speed':3200,'ConfiguredClockSpeed':3200,'Capacity':8589934592}]}}")
            .Eventos("{'System': [{'Id':47," + Whea + ",'HaceHoras':10},{'Id':1201,'Proveedor':'Microsoft-Windows-MemoryDiagnostics-Results','Nivel':4,'HaceHoras':500}," +
                     "{'Id':1202,'Proveedor':'Microsoft-Windows-MemoryDiagnostics-Results','Nivel':2,'HaceHoras':48}]}"))
        {
            Contexto c = Comun.Contexto();
            ChequeoRam.Ejecutar(c);
            // 16,000,000 KB total with 4,000,000 free is 75% in use, a warning; 91% of committed
            // memory is critical.
            Assert.Equal("75%", Comun.Fila(c, "Uso de RAM").Valor);
            Assert.Equal(Estado.Aviso, Comun.Fila(c, "Uso de RAM").Estado);
            Assert.Equal(Estado.Critico, Comun.Fila(c, "Memoria comprometida").Estado);
            Resultado errores = Comun.Fila(c, "Errores de memoria");
            Assert.Equal("2", errores.Valor);
            Assert.Contains("WHEA 47 en 30 días: 1", errores.Detalle);
            // The detail names the most recent memory diagnostics result, the level 2 event 1202
            // from 48 hours ago, rather than the older 1201.
            Assert.Contains("última prueba " + F.Fecha(DateTime.Now.AddHours(-48)) + " (con errores)", errores.Detalle);
            // Speed and ConfiguredClockSpeed are both 3200 on every module.
            Assert.Equal("Trabaja a su velocidad nominal.", Comun.Fila(c, "Velocidad configurada").Detalle);
            // Modules from two makers should add this row; only that it is found is checked.
            Comun.Fila(c, "Módulos mezclados");
        }
    }

    [Fact]
    public void TarjetaDeVideo()
    {
        using (new EquipoPrueba()
            .Wmi(@"{'root\\cimv2': {'Win32_VideoController': [
                {'Name':'NVIDIA X','DriverVersion':'31.0.15','DriverDate':'" + Comun.FechaCim(-400) + @"','PNPDeviceID':'PCI\\VEN_10DE','InfFilename':'oem1.inf'},
                {'Name':'Pantalla básica','DriverDate':'" + Comun.FechaCim(-10) + @"','PNPDeviceID':'PCI\\VEN_1234','InfFilename':'display.inf'},
                {'Name':'Remota','DriverDate':'" + Comun.FechaCim(-10) + @"','PNPDeviceID':'SWD\\REMOTEDISPLAYENUM','InfFilename':'rdp.inf'}]}}")
            .Eventos("{'System': [{'Id':4101,'Proveedor':'Display','HaceHoras':1},{'Id':4101,'Proveedor':'Display','HaceHoras':50},{'Id':4101,'Proveedor':'Display','HaceHoras':90}]}"))
        {
            Contexto c = Comun.Contexto();
            ChequeoGpu.Ejecutar(c);
            Resultado driver = Comun.Fila(c, "Antigüedad del driver: NVIDIA X");
            // A driver dated 400 days back shows as 13 months and is critical.
            Assert.Equal("13 meses", driver.Valor);
            Assert.Equal(Estado.Critico, driver.Estado);
            Assert.StartsWith("Versión 31.0.15 del ", driver.Detalle);
            // A display adapter on display.inf is reported as having no vendor driver.
            Assert.Equal("Sin driver del fabricante", Comun.Fila(c, "Driver: Pantalla básica").Valor);
            // The remote display adapter, under SWD\REMOTEDISPLAYENUM, gets no rows at all.
            Assert.DoesNotContain(c.R.Resultados, r => r.Metrica.Contains("Remota"));
            // No sensors are set up on this machine, so the GPU sensor row is not available.
            Assert.Equal(Estado.NoDisponible, Comun.Fila(c, "Sensores de la GPU").Estado);
            Resultado reinicios = Comun.Fila(c, "Reinicios del driver de video");
            Assert.Equal("3", reinicios.Valor);
            // Three Display 4101 events within 90 hours are critical.
            Assert.Equal(Estado.Critico, reinicios.Estado);
        }
    }

    [Fact]
    public void PlacaMadre()
    {
        using (new EquipoPrueba().Eventos("{'System': [{'Id':41,'Proveedor':'Microsoft-Windows-Kernel-Power','Nivel':1,'HaceHoras':10},{'Id':41,'Proveedor':'Microsoft-Windows-Kernel-Power','Nivel':1,'HaceHoras':20}," +
            "{'Id':6008,'Proveedor':'EventLog','Nivel':2,'HaceHoras':10},{'Id':6008,'Proveedor':'EventLog','Nivel':2,'HaceHoras':20},{'Id':6008,'Proveedor':'EventLog','Nivel':2,'HaceHoras':30}]}"))
        {
            Contexto c = Comun.Contexto();
            // 12 V read as 7.9 is off by about 34%, past the 30% limit, so it is an unreliable
            // reading; 5 V read as 5.3 is off by 6% and critical; 3.3 V is never set.
            c.Reposo.V12 = 7.9; c.Reposo.V5 = 5.3; c.Reposo.VBat = 0.5;
            ChequeoPlaca.Ejecutar(c);
            // Los dos eventos suelen contar el mismo apagado: se toma el mayor, no la suma.
            Resultado apagados = Comun.Fila(c, "Apagados inesperados");
            Assert.Equal("3", apagados.Valor);
            Assert.Equal(Estado.Critico, apagados.Estado);
            Assert.StartsWith("Kernel-Power 41: 2 · Evento 6008: 3", apagados.Detalle);
            // Más de 30% de desviación es un sensor mal calibrado, no una fuente dañada.
            Assert.Equal(Estado.Info, Comun.Fila(c, "Riel +12 V").Estado);
            Assert.StartsWith("Lectura no confiable", Comun.Fila(c, "Riel +12 V").Detalle);
            Assert.Equal(Estado.Critico, Comun.Fila(c, "Riel +5 V").Estado);
            Assert.Contains("multímetro", Comun.Fila(c, "Riel +5 V").Detalle);
            Assert.Equal(Estado.NoDisponible, Comun.Fila(c, "Riel +3.3 V").Estado);
            // A CMOS battery reading of 0.5 V only yields an informational row.
            Assert.Equal(Estado.Info, Comun.Fila(c, "Batería CMOS").Estado);
        }
    }

    static string Bateria(string estado, int pct)
    {
        // Designed 50000 mWh, full charge 52000 and 420 cycles stay fixed; estado is the single
        // BatteryStatus row, and an empty string leaves that class with no rows.
        return @"{'root\\wmi': {'BatteryStaticData': [{'DesignedCapacity':50000}], 'BatteryFullChargedCapacity': [{'FullChargedCapacity':52000}],
            'BatteryCycleCount': [{'CycleCount':420}], 'BatteryStatus': [" + estado + @"]},
            'root\\cimv2': {'Win32_Battery': [{'Name':'Principal','EstimatedChargeRemaining':" + pct + "}]}}";
    }

    [Fact]
    public void BateriaDeUnPortatil()
    {
        using (new EquipoPrueba().Wmi(Bateria("{'PowerOnline':true,'Charging':false,'Discharging':false}", 60)).Archivo("powercfg/batteryreport.html", "<html>informe</html>"))
        {
            Contexto c = Comun.Contexto();
            // Inventario runs first to fill the context fields that EstadosDeCarga sets by hand,
            // such as TieneBateria.
            SaludPC.Inventario.Ejecutar(c);
            ChequeoBateria.Ejecutar(c);
            // 52000 de 50000 mWh sería 104%: se muestra 100.
            Resultado salud = Comun.Fila(c, "Salud");
            Assert.Equal("100%", salud.Valor);
            Assert.Equal("52,000 de 50,000 mWh", salud.Detalle);
            // 420 cycles raise a warning.
            Assert.Equal(Estado.Aviso, Comun.Fila(c, "Ciclos de carga").Estado);
            Assert.Equal("Conectado, no cargando 60%", Comun.Fila(c, "Carga").Valor);
            // Plugged in and not charging at 60% is a warning; at 40% the theory below makes it
            // critical.
            Assert.Equal(Estado.Aviso, Comun.Fila(c, "Carga").Estado);
            // El reporte de powercfg queda junto al reporte, como anexo.
            Assert.Equal(new[] { "prueba_bateria.html" }, c.R.Anexos);
            Assert.Equal("<html>informe</html>", File.ReadAllText(Path.Combine(c.DirReportes, "prueba_bateria.html")));
            Assert.Equal("prueba_bateria.html", Comun.Fila(c, "Reporte detallado de Windows").Valor);
        }
    }

    /// <summary>
    /// The status row decides the label: on battery it is Info, charging or at 97% it is Ok, and
    /// with no BatteryStatus row nothing is available.
    /// </summary>
    [Theory]
    [InlineData("{'PowerOnline':false,'Charging':false}", 40, Estado.Info, "Con batería 40%")]
    [InlineData("{'PowerOnline':true,'Charging':true}", 30, Estado.Ok, "Cargando 30%")]
    [InlineData("{'PowerOnline':true,'Charging':false}", 97, Estado.Ok, "Completa 97%")]
    [InlineData("{'PowerOnline':true,'Charging':false}", 40, Estado.Critico, "Conectado, no cargando 40%")]
    [InlineData("", 40, Estado.NoDisponible, "No disponible")]
    public void EstadosDeCarga(string estado, int pct, Estado esperado, string valor)
    {
        using (new EquipoPrueba().Wmi(Bateria(estado, pct)))
        {
            Contexto c = Comun.Contexto();
            c.TieneBateria = true;
            ChequeoBateria.Ejecutar(c);
            Assert.Equal(esperado, Comun.Fila(c, "Carga").Estado);
            Assert.Equal(valor, Comun.Fila(c, "Carga").Valor);
            // No powercfg output exists in these cases, so no annex is attached.
            Assert.Empty(c.R.Anexos);
        }
    }

    [Fact]
    public void SistemaOperativo()
    {
        using (new EquipoPrueba()
            .Wmi(@"{'root\\cimv2': {
                'Win32_ReliabilityStabilityMetrics': [{'SystemStabilityIndex':4.1,'TimeGenerated':'" + Comun.FechaCim(-1) + @"'},{'SystemStabilityIndex':9,'TimeGenerated':'" + Comun.FechaCim(-10) + @"'}],
                'Win32_PnPEntity': [{'Name':'Lector','ConfigManagerErrorCode':10},{'Name':'Apagado a mano','ConfigManagerErrorCode':22},{'Name':'Teclado','ConfigManagerErrorCode':0}],
                'Win32_Service': [{'Name':'Spooler','DisplayName':'Cola de impresión','StartMode':'Auto','State':'Stopped'},
                                  {'Name':'Retrasado','StartMode':'Auto','State':'Stopped','DelayedAutoStart':true},
                                  {'Name':'gupdate','StartMode':'Auto','State':'Stopped'},{'Name':'Plantilla_1ab2','StartMode':'Auto','State':'Stopped'},
                                  {'Name':'Dhcp','StartMode':'Auto','State':'Running'},{'Name':'Manual','StartMode':'Manual','State':'Stopped'}],
                'Win32_OperatingSystem': [{'LastBootUpTime':'" + Comun.FechaCim(-40) + @"'}],
                'SoftwareLicensingProduct': [{'Name':'Windows(R), Professional edition','ApplicationID':'55c92734-d682-4d71-983e-d6ec3f16059f','PartialProductKey':'ABCDE','LicenseStatus':5},
                                             {'Name':'Sin clave','ApplicationID':'55c92734-d682-4d71-983e-d6ec3f16059f','LicenseStatus':1}]}}")
            .Eventos("{'System': [{'Id':1001,'Proveedor':'Microsoft-Windows-WER-SystemErrorReporting','Nivel':2,'HaceHoras':48}," +
                     "{'Id':10016,'Proveedor':'Microsoft-Windows-DistributedCOM','Nivel':2,'HaceHoras':5},{'Id':7,'Proveedor':'Disk','Nivel':2,'HaceHoras':24}," +
                     "{'Id':41,'Proveedor':'Microsoft-Windows-Kernel-Power','Nivel':1,'HaceHoras':30},{'Id':7,'Proveedor':'Disk','Nivel':2,'HaceHoras':200},{'Id':7036,'Proveedor':'Service Control Manager','Nivel':4,'HaceHoras':1}]," +
                     "'Microsoft-Windows-Diagnostics-Performance/Operational': [{'Id':100,'HaceHoras':30,'Datos':{'BootTime':'75000'}},{'Id':100,'HaceHoras':300,'Datos':{'BootTime':'20000'}}]}"))
        {
            Contexto c = Comun.Contexto();
            ChequeoSistema.Ejecutar(c);
            // Of the two stability records, the one from a day ago, 4.1, is shown over the older
            // 9.
            Assert.Equal("4.1", Comun.Fila(c, "Índice de confiabilidad").Valor);
            // The WER-SystemErrorReporting 1001 event counts as a blue screen and warns.
            Assert.Equal(Estado.Aviso, Comun.Fila(c, "Pantallazos azules").Estado);
            Resultado errores = Comun.Fila(c, "Errores críticos y errores del registro de Sistema");
            Assert.Equal("3", errores.Valor);
            Assert.StartsWith("1 críticos.", errores.Detalle);
            // ConfigManagerErrorCode 22, a device disabled on purpose, and 0 are not errors, so
            // only Lector with 10 is listed.
            Assert.Equal("Lector (código 10)", Comun.Fila(c, "Dispositivos con error").Detalle);
            // Of the automatic services that are stopped, the delayed-start one, gupdate and
            // Plantilla_1ab2 are not counted, leaving only Spooler, shown by its DisplayName.
            Assert.Equal("1", Comun.Fila(c, "Servicios automáticos detenidos").Valor);
            Assert.StartsWith("Cola de impresión.", Comun.Fila(c, "Servicios automáticos detenidos").Detalle);
            // A last boot 40 days back is critical.
            Assert.Equal(Estado.Critico, Comun.Fila(c, "Días encendido").Estado);
            // BootTime 75000 ms shows as 75 s.
            Assert.Equal("75 s", Comun.Fila(c, "Tiempo de arranque").Valor);
            // LicenseStatus 5 is the notification state; the product without a partial key is
            // ignored.
            Assert.Equal("Notificación (sin activar)", Comun.Fila(c, "Activación de Windows").Valor);
        }
    }

    // Las respuestas de PowerShell (stubs/tools/powershell.exe, en el PATH de stubs/equipo.sh).
    [Theory]
    [InlineData("Healthy", "Sin daño", Estado.Ok)]
    [InlineData("NonRepairable", "Dañado, no reparable", Estado.Critico)]
    [InlineData("Repairable", "Reparable", Estado.Aviso)]
    [InlineData(null, "No disponible", Estado.NoDisponible)]
    public void IntegridadYUltimaActualizacion(string imagen, string valor, Estado estado)
    {
        // Each PowerShell command answers from a text file: Get-HotFix lines are date|KB, and
        // without a Repair-WindowsImage file the integrity row is not available.
        using (EquipoPrueba e = new EquipoPrueba().Archivo("powershell/Get-HotFix.txt", DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd") + "|KB5000001\r\n"))
        {
            if (imagen != null) e.Archivo("powershell/Repair-WindowsImage.txt", imagen + "\r\n");
            Contexto c = Comun.Contexto();
            ChequeoSistema.Ejecutar(c);
            Assert.Equal(valor, Comun.Fila(c, "Integridad del sistema").Valor);
            Assert.Equal(estado, Comun.Fila(c, "Integridad del sistema").Estado);
            Resultado hf = Comun.Fila(c, "Última actualización de Windows");
            Assert.Equal("40 días", hf.Valor);
            // 40 days since the last update is a warning.
            Assert.Equal(Estado.Aviso, hf.Estado);
            Assert.Equal("KB5000001 del " + F.Fecha(DateTime.Today.AddDays(-40)), hf.Detalle);
        }
    }

    [Theory]
    [InlineData("19045", "Professional", Estado.Critico, "ESU")]
    [InlineData("17763", "EnterpriseS", Estado.Aviso, "(en 30 días)")]
    [InlineData("26100", "Education", Estado.Ok, "Fin de soporte: ")]
    [InlineData("26300", "Core", Estado.Ok, "no está en la tabla")]
    [InlineData("22000", "", Estado.Aviso, "no está en la tabla")]
    public void SoporteDeWindowsPorBuildYEdicion(string build, string edicion, Estado esperado, string detalle)
    {
        string umbrales = Path.GetTempFileName();
        // A temporary thresholds file supplies end-of-support dates per table: ltsc for 17763 at
        // 30 days ahead, empresa for 26100 at 400 days ahead, and an entry for 22000 in hogar_pro
        // whose value is not a date.
        File.WriteAllText(umbrales, "{ \"soporte_windows\": { \"ltsc\": { \"17763\": \"" + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") +
            "\" }, \"empresa\": { \"26100\": \"" + DateTime.Today.AddDays(400).ToString("yyyy-MM-dd") + "\" }, \"hogar_pro\": { \"22000\": \"fecha\" } } }");
        using (new EquipoPrueba())
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (ClavePrueba k = new ClavePrueba(hklm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // Build and edition go where the section reads them from the registry.
            k.Clave.SetValue("CurrentBuild", build);
            k.Clave.SetValue("EditionID", edicion);
            Contexto c = Comun.Contexto();
            c.U = Umbrales.Cargar(umbrales);
            // The report is rebuilt after swapping the thresholds, since Reporte takes them when
            // constructed.
            c.R = new Reporte(c.U);
            ChequeoSistema.Ejecutar(c);
            Resultado r = Comun.Fila(c, "Versión de Windows con soporte");
            Assert.Equal(esperado, r.Estado);
            // Build 19045 Professional is critical and mentions ESU; 17763 EnterpriseS warns with
            // its date 30 days away; 26100 Education is Ok; 26300 and 22000 with no edition are
            // reported as not in the table.
            Assert.Contains(detalle, r.Detalle);
        }
        File.Delete(umbrales);
    }

    [Fact]
    public void Seguridad()
    {
        using (new EquipoPrueba().Wmi(@"{
            'root\\SecurityCenter2': {'AntiVirusProduct': [{'displayName':'Windows Defender','productState':397568},{'displayName':'Avast Antivirus','productState':266256}]},
            'root\\Microsoft\\Windows\\Defender': {'MSFT_MpComputerStatus': [{'RealTimeProtectionEnabled':true,'AntivirusSignatureAge':1,'AMRunningMode':'Normal'}]},
            'root\\cimv2\\Security\\MicrosoftTpm': {'Win32_Tpm': [{'IsEnabled_InitialValue':true,'IsActivated_InitialValue':true,'SpecVersion':'1.2, 2, 3'}]},
            'root\\cimv2\\Security\\MicrosoftVolumeEncryption': {'Win32_EncryptableVolume': [{'DriveLetter':'C:','ProtectionStatus':1},{'DriveLetter':'D:','ProtectionStatus':2},{'ProtectionStatus':0}]},
            'root\\cimv2': {'Win32_UserAccount': [{'Name':'Otro','SID':'S-1-5-21-1-1001','LocalAccount':true,'Disabled':false},
                                                  {'Name':'Invitado','SID':'S-1-5-21-1-501','LocalAccount':true,'Disabled':false}]}}"))
        {
            Contexto c = Comun.Contexto();
            ChequeoSeguridad.Ejecutar(c);
            // Un antivirus de otro fabricante activo va antes que Defender; sus firmas, según el Centro de seguridad.
            Resultado av = Comun.Fila(c, "Antivirus activo");
            // Avast is listed second yet is the active antivirus, and the signature status comes
            // from its Security Center state instead of Defender's signature age of 1 day.
            Assert.Equal("Avast Antivirus", av.Valor);
            Assert.Equal("Instalados: Windows Defender, Avast Antivirus", av.Detalle);
            Assert.Equal("Desactualizadas", Comun.Fila(c, "Firmas del antivirus").Valor);
            Assert.Equal(Estado.Aviso, Comun.Fila(c, "TPM").Estado);
            // The first value in SpecVersion, 1.2, is the TPM version and gives a warning.
            Assert.Equal("1.2", Comun.Fila(c, "TPM").Valor);
            Assert.Equal("Habilitada", Comun.Fila(c, "Cuenta Invitado").Valor);
            // The account with a SID ending in 501 is the guest one here.
            Assert.Equal("Invitado", Comun.Fila(c, "Cuenta Invitado").Detalle);
            // ProtectionStatus 1 reads as encrypted and 2 as unknown; the volume with no drive
            // letter is left out.
            Assert.Equal("C: cifrado · D: desconocido", Comun.Fila(c, "BitLocker").Valor);
        }
    }

    /// <summary>
    /// Defender alone with 9-day-old signatures is Ok with critical signatures; Defender in passive
    /// mode keeps the Security Center name but its signature age is not available; an Avast entry
    /// with productState 262144 and no Defender data gives No, critical; no data at all gives not
    /// available.
    /// </summary>
    [Theory]
    [InlineData("{'displayName':'Windows Defender','productState':397568}", "'RealTimeProtectionEnabled':true,'AntivirusSignatureAge':9", "Microsoft Defender", Estado.Ok, Estado.Critico)]
    [InlineData("{'displayName':'Windows Defender','productState':397568}", "'RealTimeProtectionEnabled':false,'AntivirusSignatureAge':1,'AMRunningMode':'Passive Mode'", "Windows Defender", Estado.Ok, Estado.NoDisponible)]
    [InlineData("{'displayName':'Avast Antivirus','productState':262144}", null, "No", Estado.Critico, Estado.NoDisponible)]
    [InlineData(null, null, "No disponible", Estado.NoDisponible, Estado.NoDisponible)]
    public void PrecedenciaDelAntivirus(string producto, string defender, string valor, Estado estado, Estado firmas)
    {
        // Each part of the JSON is optional; the comma is added only when both namespaces are
        // present.
        string json = "{" + (producto == null ? "" : @"'root\\SecurityCenter2': {'AntiVirusProduct': [" + producto + "]}") +
            (defender == null ? "" : (producto == null ? "" : ",") + @"'root\\Microsoft\\Windows\\Defender': {'MSFT_MpComputerStatus': [{" + defender + "}]}") + "}";
        using (new EquipoPrueba().Wmi(json))
        {
            Contexto c = Comun.Contexto();
            ChequeoSeguridad.Ejecutar(c);
            Assert.Equal(valor, Comun.Fila(c, "Antivirus activo").Valor);
            Assert.Equal(estado, Comun.Fila(c, "Antivirus activo").Estado);
            Assert.Equal(firmas, Comun.Fila(c, "Antigüedad de las firmas").Estado);
        }
    }
}
