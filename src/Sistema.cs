/*
 * Collects the hardware and Windows inventory and writes it as informational rows in the report.
 * Along the way it stores the laptop flag, the battery presence and the CPU name, cores, threads
 * and base clock in the shared context. InfoWindows.Leer reads version data from the registry and
 * supplies the Windows row. The detected sensor hardware list comes from the context's Sensores
 * object.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;

namespace SaludPC {
  // ----------------------------------------------------------------------------
  // Windows – build, versión, edición y arquitectura.
  public class InfoWindows {
    /// <summary>
    /// These defaults stay when the registry values are missing.
    /// </summary>
    public string Nombre = "Windows", Edicion = "", Version = "", Build = "", Arquitectura = "";
    public int BuildNum, Ubr;
    public static InfoWindows Leer() {
      InfoWindows w = new InfoWindows();
      w.Nombre = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
      w.Edicion = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") ?? "";
      // Falls back from DisplayVersion to ReleaseId, then to an empty string.
      w.Version = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                  ?? Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") ?? "";
      // Falls back from CurrentBuild to CurrentBuildNumber, then to an empty string.
      w.Build = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")
                  ?? Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber") ?? "";
      // An empty or non-numeric build leaves BuildNum at 0, which skips the Windows 11 name fix.
      // Example of the fix: "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro", since
      // Substring(10) keeps the text after the ten-character prefix.
      int.TryParse(w.Build, out w.BuildNum);
      int? ubr = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
      // A missing UBR becomes 0 and is then left out of ToString.
      w.Ubr = ubr.HasValue ? ubr.Value : 0;
      // Windows 11 reporta "Windows 10" en el nombre; corregirlo por build.
      if (w.BuildNum >= 22000 && w.Nombre.StartsWith("Windows 10")) w.Nombre = "Windows 11" + w.Nombre.Substring(10);
      // This reflects the operating system's bitness, not the process's.
      w.Arquitectura = Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits";
      return w;
    }
    /// <summary>
    /// Example: "Windows 11 Pro 23H2 (build 22631.3007, 64 bits)". The version is dropped when
    /// empty, and ".UBR" when it is 0.
    /// </summary>
    public override string ToString() { return Nombre + (Version.Length > 0 ? " " + Version : "") + " (build " + Build + (Ubr > 0 ? "." + Ubr.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") + ", " + Arquitectura + ")"; }
  }

  // ----------------------------------------------------------------------------
  // Inventario.
  public static class Inventario {
    // Chassis types que se consideran portátil (DMTF).
    private static readonly int[] chasisPortatil = new int[] { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };

    public static void Ejecutar(Contexto c) {
      Reporte R = c.R;
      R.Seccion("Inventario");

      ManagementBaseObject cs = Wmi.Primero(@"root\cimv2", "SELECT Manufacturer, Model, PCSystemType, TotalPhysicalMemory FROM Win32_ComputerSystem");
      string fab = F.Unir(new string[] { Wmi.S(cs, "Manufacturer"), Wmi.S(cs, "Model") }, " ");
      R.Info("Equipo", fab, "");
      // Info, nunca una "buena noticia" (la tabla lee el estado de la primera fila):
      // el nombre del equipo no mide nada.
      R.Info("Nombre del equipo", Environment.MachineName, "Usuario: " + Environment.UserDomainName + "\\" + Environment.UserName);

      ManagementBaseObject bios = Wmi.Primero(@"root\cimv2", "SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate, Manufacturer FROM Win32_BIOS");
      R.Info("Número de serie", Wmi.S(bios, "SerialNumber"), "");
      DateTime? fb = Wmi.Fecha(bios, "ReleaseDate");
      R.Info("BIOS / UEFI", F.Unir(new string[] { Wmi.S(bios, "Manufacturer"), Wmi.S(bios, "SMBIOSBIOSVersion") }, " "), fb == null ? "" : "Fecha: " + F.Fecha(fb.Value));

      ManagementBaseObject bb = Wmi.Primero(@"root\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard");
      R.Info("Placa madre", F.Unir(new string[] { Wmi.S(bb, "Manufacturer"), Wmi.S(bb, "Product") }, " "), "");

      // Tipo de equipo
      double? pst = Wmi.D(cs, "PCSystemType");
      // EsLaptop is only ever set to true here, by any of three signals: PCSystemType equal to 2,
      // any enclosure chassis type in the portable list, or a battery being present.
      if (pst != null && pst.Value == 2) c.EsLaptop = true;
      foreach (ManagementBaseObject en in Wmi.Consultar(@"root\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure")) {
        // Enclosures whose ChassisTypes is not a ushort array are skipped.
        ushort[] tipos = Wmi.P(en, "ChassisTypes") as ushort[];
        if (tipos == null) continue;
        foreach (ushort t in tipos) if (Array.IndexOf(chasisPortatil, (int)t) >= 0) c.EsLaptop = true;
      }
      c.TieneBateria = Wmi.Consultar(@"root\cimv2", "SELECT Name FROM Win32_Battery").Count > 0;
      // Any battery marks the machine as a laptop, even when chassis type and PCSystemType say
      // otherwise.
      if (c.TieneBateria && !c.EsLaptop) c.EsLaptop = true;
      R.Info("Tipo de equipo", c.EsLaptop ? "Portátil" : "Escritorio", "");

      // CPU
      ManagementBaseObject p = Wmi.Primero(@"root\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
      c.CpuNombre = Wmi.S(p, "Name") ?? "";
      double? nc = Wmi.D(p, "NumberOfCores"), nh = Wmi.D(p, "NumberOfLogicalProcessors"), mhz = Wmi.D(p, "MaxClockSpeed");
      // Cores and threads fall back to Environment.ProcessorCount when WMI lacks them, and the
      // base clock falls back to 0.
      c.CpuNucleos = nc != null ? (int)nc.Value : Environment.ProcessorCount;
      c.CpuHilos = nh != null ? (int)nh.Value : Environment.ProcessorCount;
      c.CpuBaseMHz = mhz != null ? (int)mhz.Value : 0;
      R.Info("Procesador", c.CpuNombre, c.CpuNucleos.ToString() + " núcleos / " + c.CpuHilos.ToString() + " hilos · frecuencia base " + c.CpuBaseMHz.ToString() + " MHz");

      // Memoria
      List<ManagementBaseObject> mods = Wmi.Consultar(@"root\cimv2", "SELECT * FROM Win32_PhysicalMemory");
      double total = 0;
      // Modules without Capacity add nothing to the total.
      foreach (ManagementBaseObject m in mods) { double? cap = Wmi.D(m, "Capacity"); if (cap != null) total += cap.Value; }
      string tipoMem = "";
      // The memory type is read from the first module only. Codes unknown to TipoMemoria yield an
      // empty string.
      if (mods.Count > 0) { double? tip = Wmi.D(mods[0], "SMBIOSMemoryType"); if (tip != null) tipoMem = TipoMemoria((int)tip.Value); }
      double ranurasUsadas = 0;
      // The slot total sums MemoryDevices over arrays whose Use is missing or equals 3; every
      // other array is ignored. Example: one array with Use 3 and 4 devices gives 4 slots.
      foreach (ManagementBaseObject a in Wmi.Consultar(@"root\cimv2", "SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray")) {
        double? use = Wmi.D(a, "Use"); double? dev = Wmi.D(a, "MemoryDevices");
        if (dev != null) { if (use == null || use.Value == 3) { ranurasUsadas += dev.Value; } }
      }
      // The slot text appears only when the slot total is above 0. Example: "2 módulo(s) · 2 de 4
      // ranuras ocupadas". The occupied count is the number of Win32_PhysicalMemory rows.
      R.Info("Memoria RAM", F.Bytes(total) + " " + tipoMem, mods.Count + " módulo(s)" + (ranurasUsadas > 0 ? " · " + mods.Count + " de " + ranurasUsadas + " ranuras ocupadas" : ""));
      foreach (ManagementBaseObject m in mods) {
        // Each module gets an indented row, and the nominal speed, configured speed and capacity
        // are each omitted when missing.
        double? cap = Wmi.D(m, "Capacity"); double? sp = Wmi.D(m, "Speed"); double? conf = Wmi.D(m, "ConfiguredClockSpeed");
        string fab2 = F.Unir(new string[] { Wmi.S(m, "Manufacturer"), Wmi.S(m, "PartNumber") }, " ");
        R.Info("  Módulo " + Wmi.S(m, "DeviceLocator"), (cap != null ? F.Bytes(cap.Value) : "?") + (sp != null ? " · nominal " + sp.Value + " MT/s" : "") + (conf != null ? " · configurada " + conf.Value + " MT/s" : ""), fab2);
      }

      // Discos físicos
      foreach (ManagementBaseObject d in Wmi.Consultar(@"root\cimv2", "SELECT Index, Model, SerialNumber, FirmwareRevision, Size, InterfaceType FROM Win32_DiskDrive")) {
        // The size part is passed as null when the disk reports no Size.
        double? sz = Wmi.D(d, "Size");
        R.Info("Disco " + Wmi.S(d, "Index"), Wmi.S(d, "Model"), F.Unir(new string[] { sz != null ? F.Bytes(sz.Value) : null, "Serie: " + Wmi.S(d, "SerialNumber"), "Firmware: " + Wmi.S(d, "FirmwareRevision"), Wmi.S(d, "InterfaceType") }, " · "));
      }

      // GPU
      foreach (ManagementBaseObject g in Wmi.Consultar(@"root\cimv2", "SELECT Name, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController")) {
        // The driver date text is added only when the date parses.
        DateTime? dd = Wmi.Fecha(g, "DriverDate");
        R.Info("Tarjeta de video", Wmi.S(g, "Name"), "Driver " + Wmi.S(g, "DriverVersion") + (dd != null ? " del " + F.Fecha(dd.Value) : ""));
      }

      // Windows
      InfoWindows w = InfoWindows.Leer();
      ManagementBaseObject os = Wmi.Primero(@"root\cimv2", "SELECT InstallDate FROM Win32_OperatingSystem");
      // The install date is shown only when it is present.
      DateTime? inst = Wmi.Fecha(os, "InstallDate");
      R.Info("Windows", w.ToString(), "Edición: " + w.Edicion + (inst != null ? " · instalado el " + F.Fecha(inst.Value) : ""));

      // Red
      foreach (ManagementBaseObject na in Wmi.Consultar(@"root\cimv2", "SELECT Description, IPAddress, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True")) {
        // IPAddress is used only when it comes back as a string array; otherwise the IP part is
        // passed as null.
        string[] ips = Wmi.P(na, "IPAddress") as string[];
        R.Info("Adaptador de red", Wmi.S(na, "Description"), F.Unir(new string[] { ips == null ? null : "IP: " + string.Join(", ", ips), "MAC: " + Wmi.S(na, "MACAddress") }, " · "));
      }

      // Sensores (hardware detectado por LibreHardwareMonitor)
      List<string> hw = c.S.Hardware();
      // The sensor row is written only when at least one hardware item was detected.
      if (hw.Count > 0) R.Info("Sensores detectados", hw.Count.ToString() + " dispositivos", string.Join(" | ", hw.ToArray()));
    }

    /// <summary>
    /// Maps SMBIOSMemoryType codes to names, e.g. 26 gives "DDR4" and 34 gives "DDR5". Any other
    /// code gives an empty string.
    /// </summary>
    public static string TipoMemoria(int t) {
      switch (t) {
        case 20: return "DDR"; case 21: return "DDR2"; case 24: return "DDR3";
        case 26: return "DDR4"; case 34: return "DDR5"; case 27: return "LPDDR";
        case 28: return "LPDDR2"; case 29: return "LPDDR3"; case 30: return "LPDDR4";
        case 35: return "LPDDR5"; default: return "";
      }
    }
  }
}
