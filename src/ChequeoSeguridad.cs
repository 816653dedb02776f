/*
 * Runs the security checks and adds their rows to the report held by the context. Antivirus state
 * comes from Security Center and Defender WMI, firewall profiles from the HNetCfg COM policy,
 * Secure Boot and UAC from the registry, and TPM, guest account and BitLocker from WMI. Each check
 * reads its source, picks a status and writes one row through the report's Agregar, Medir, Bool,
 * Info or NoDisp. The signature row relies on flags set by the antivirus loop, so that loop must
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace SaludPC {
  public static class ChequeoSeguridad {
    public static void Ejecutar(Contexto c) {
      Reporte R = c.R;
      R.Seccion("Seguridad");

      // ---- Antivirus (Centro de seguridad) ----
      string nombreProp = null;
      // terceroActivo and terceroFirmasOk are set only by a third-party product (one whose name
      // lacks "Defender") that reports real-time protection.
      bool terceroActivo = false, terceroFirmasOk = false;
      List<string> otrosAv = new List<string>();
      // Every product name goes into otrosAv, even one without productState. Each product with the
      // real-time bit overwrites nombreProp, so when several are active the last one listed wins.
      foreach (ManagementBaseObject o in Wmi.Consultar("root\\SecurityCenter2","SELECT displayName, productState FROM AntiVirusProduct")) {
        string n = Wmi.S(o,"displayName") ?? "?";
        double? ps = Wmi.D(o,"productState");
        otrosAv.Add(n);
        if (ps == null) continue;
        // productState arrives as a double and is cast to int so its bits can be tested.
        int st = (int)ps.Value;
        bool rt = (st & 0x1000) != 0; // en tiempo real
        // Signatures count as current when bit 0x10 is clear.
        bool firmsOk = (st & 0x10) == 0;
        if (rt) {
          nombreProp = n; // el que está activo tiene prioridad sobre los inactivos
          // The "Defender" match ignores case. A third-party product stores its own signature
          // flag, and a later active third-party product replaces it.
          if (n.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0) { terceroActivo = true; terceroFirmasOk = firmsOk; }
        }
      }
      // Whether d is null is checked again below to tell "Defender answered but is off" apart from
      // "nothing could be queried".
      ManagementBaseObject d = Wmi.Primero(@"root\Microsoft\Windows\Defender","SELECT * FROM MSFT_MpComputerStatus");
      bool? rtp = Wmi.B(d,"RealTimeProtectionEnabled");
      double? firmaDias = Wmi.D(d,"AntivirusSignatureAge");
      string modo = Wmi.S(d,"AMRunningMode") ?? "";

      // Precedence: an active third-party product, then Defender's own real-time flag, then any
      // active Security Center product, which here can only be one whose name contains Defender.
      // Next comes Critical if anything is installed or Defender answered, and otherwise
      // unavailable. Example: Defender off and product X with the real-time bit set gives X, Ok,
      // and lists every installed product.
      if (terceroActivo) R.Agregar("Antivirus activo y en tiempo real", nombreProp, Estado.Ok, "🟢 activo · 🔴 apagado", "Instalados: " + string.Join(", ", otrosAv.ToArray()));
      else if (rtp == true) R.Agregar("Antivirus activo y en tiempo real", "Microsoft Defender", Estado.Ok, "🟢 activo · 🔴 apagado", "");
      else if (nombreProp != null) R.Agregar("Antivirus activo y en tiempo real", nombreProp, Estado.Ok, "🟢 activo · 🔴 apagado", "");
      else if (otrosAv.Count > 0 || d != null)
        R.Agregar("Antivirus activo y en tiempo real", "No", Estado.Critico, "🟢 activo · 🔴 apagado", "Instalados: " + (otrosAv.Count > 0 ? string.Join(", ", otrosAv.ToArray()) : "Microsoft Defender") + " · la protección en tiempo real está apagada");
      else R.NoDisp("Antivirus activo y en tiempo real", "No se pudo consultar el Centro de seguridad");

      // Security Center gives third-party products no signature age, only current or outdated, so
      // that row shows text plus the threshold range. Defender's age in days is measured only when
      // its running mode string lacks "Passive".
      if (terceroActivo)
        R.Agregar("Firmas del antivirus", terceroFirmasOk ? "Al día" : "Desactualizadas",
          terceroFirmasOk ? Estado.Ok : Estado.Aviso, c.U.Rango("antivirus_firmas_dias", " días"),
          "Según el Centro de seguridad de Windows");
      else if (firmaDias != null && modo.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) < 0)
        R.Medir("Antigüedad de las firmas del antivirus", "antivirus_firmas_dias", firmaDias, " días", 0, "Microsoft Defender");
      else R.NoDisp("Antigüedad de las firmas del antivirus", "No se pudo consultar", "antivirus_firmas_dias", " días");

      // ---- Firewall (HNetCfg) ----
      try {
        // A null COM object and any exception both end in an "unavailable" row; the exception is
        // also logged.
        object fw = Com.Crear("HNetCfg.FwPolicy2");
        if (fw != null) {
          List<string> off = new List<string>();
          // NET_FW_PROFILE2_DOMAIN=1, PRIVATE=2, PUBLIC=4
          int[] perfiles = { 1, 2, 4 };
          string[] nombres = { "Dominio", "Privado", "Público" };
          for (int i = 0; i < perfiles.Length; i++) {
            // Only an explicit false counts as a disabled profile. A null or non-bool result is
            // not counted.
            object on = Com.Get(fw,"FirewallEnabled",perfiles[i]);
            if (on is bool && !(bool)on) off.Add(nombres[i]);
          }
          // The COM object is released before the Security Center firewall query.
          Com.Liberar(fw);
          bool otrosFw = Wmi.Consultar("root\\SecurityCenter2","SELECT displayName FROM FirewallProduct").Count > 0;
          // The value is the count of disabled profiles, 0 to 3, checked against the
          // firewall_perfiles_apagados thresholds.
          Resultado r = R.Medir("Firewall de Windows: perfiles apagados", "firewall_perfiles_apagados", off.Count, "", 0,
            off.Count == 0 ? "Dominio, Privado y Público activos" : "Apagados: " + string.Join(", ", off.ToArray()));
          // If any profile is off and another firewall product is registered, the status drops to
          // Info and a note is appended. Example: Public off plus a third-party firewall gives
          // Info rather than the measured status.
          if (off.Count > 0 & otrosFw) { r.Estado = Estado.Info; r.Detalle += " · Hay un firewall de otro fabricante registrado que puede estar protegiendo el equipo."; }
        } else R.NoDisp("Firewall de Windows", "No se pudo consultar");
      } catch (Exception ex) { Log.Error("Firewall", ex); R.NoDisp("Firewall de Windows", "No se pudo consultar"); }

      // ---- Secure Boot / TPM / UAC ----
      int? sb = Reg.Int(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecureBoot\State","UEFISecureBootEnabled");
      // A missing registry value is reported as Secure Boot not supported and marked Critical. A
      // value of 0 gives "Apagado", and 1 gives "Activo".
      if (sb != null) R.Bool("Secure Boot", sb == 1, "Activo", "Apagado", Estado.Critico, "🟢 activo · 🔴 apagado",
        sb == 1 ? "" : "Actívalo en el BIOS/UEFI (requerido por Windows 11).");
      else R.Agregar("Secure Boot", "No compatible", Estado.Critico, "🟢 activo · 🔴 apagado", "El equipo arranca en modo BIOS heredado (Legacy/CSM), sin Secure Boot.");

      ManagementBaseObject t = Wmi.Primero(@"root\cimv2\Security\MicrosoftTpm","SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm");
      if (t == null) R.Agregar("TPM", "No detectado", Estado.Critico, "🟢 2.0 listo · 🟡 1.2 · 🔴 ausente", "Sin TPM o desactivado en el BIOS (fTPM en AMD, PTT en Intel). Windows 11 requiere TPM 2.0.");
      else {
        // Only the first comma-separated item of SpecVersion is kept, e.g. "2.0, 0, 1.38" becomes
        // "2.0".
        string spec = (Wmi.S(t,"SpecVersion") ?? "").Split(',')[0].Trim();
        // A missing flag counts as enabled; only an explicit false makes the TPM not ready.
        bool onoff = Wmi.B(t,"IsEnabled_InitialValue") != false && Wmi.B(t,"IsActivated_InitialValue") != false;
        if (spec.StartsWith("2") && onoff) R.Agregar("TPM", "2.0 listo", Estado.Ok, "🟢 2.0 listo · 🟡 1.2 · 🔴 ausente", "");
        else if (spec.StartsWith("2")) R.Agregar("TPM", "2.0 no activado", Estado.Aviso, "🟢 2.0 listo · 🟡 1.2 · 🔴 ausente", "Actívalo desde tpm.msc o el BIOS.");
        else R.Agregar("TPM", spec.Length > 0 ? spec : "Versión desconocida", Estado.Aviso, "🟢 2.0 listo · 🟡 1.2 · 🔴 ausente", "");
      }

      int? lua = Reg.Int(RegistryHive.LocalMachine,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System","EnableLUA");
      // A missing EnableLUA value (null) counts as active; only 0 reports UAC as off.
      R.Bool("Control de cuentas de usuario (UAC)", lua != 0, "Activo", "Apagado", Estado.Critico, "🟢 activo · 🔴 apagado", "");

      // ---- Cuenta invitado y BitLocker ----
      ManagementBaseObject g = Wmi.Primero("root\\cimv2","SELECT Name, Disabled FROM Win32_UserAccount WHERE LocalAccount = True AND SID LIKE '%-501'");
      // No row is written when the account query returns nothing. A missing Disabled value counts
      // as disabled.
      if (g != null) R.Bool("Cuenta Invitado", Wmi.B(g,"Disabled") != false, "Deshabilitada", "Habilitada", Estado.Critico,
        "🟢 deshabilitada · 🔴 habilitada", Wmi.S(g,"Name") ?? "");

      List<string> vols = new List<string>();
      // Volumes without a drive letter are skipped. ProtectionStatus 1 gives "cifrado", 0 gives
      // "sin cifrar", and anything else or missing gives "desconocido".
      foreach (ManagementBaseObject v in Wmi.Consultar(@"root\cimv2\Security\MicrosoftVolumeEncryption","SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume")) {
        string letra = Wmi.S(v,"DriveLetter");
        if (string.IsNullOrEmpty(letra)) continue;
        double? ps = Wmi.D(v,"ProtectionStatus");
        vols.Add(letra + " " + (ps == 1 ? "cifrado" : ps == 0 ? "sin cifrar" : "desconocido"));
      }
      // Always an Info row, whatever the encryption state.
      R.Info("BitLocker", vols.Count > 0 ? string.Join(" · ", vols.ToArray()) : "No disponible",
        "Informativo: depende de tu política. Si está activo, guarda la clave de recuperación.");
    }
  }
}
