/*
 * Parses command-line flags into an Opciones. Each argument is lowercased and stripped of leading
 * - or /, so "--Carga" and "/carga" match alike, and unknown arguments are ignored.
 */
using System;

namespace SaludPC {
  // Banderas de línea de comandos.
  public class Opciones {
    /// <summary>
    /// Later flags override earlier ones. "sin-pausa"/"auto" fills Carga and InstalarDriver only if
    /// they are still unset.
    /// </summary>
    public bool? Carga = null; // null = preguntar
    public bool? InstalarDriver = null;
    /// <summary>
    /// -1 means not given. A parsed value is clamped to 10–600, so 5 becomes 10 and 900 becomes
    /// 600. A non-numeric value is consumed but ignored.
    /// </summary>
    public int Segundos = -1;
    public bool Abrir = true;
    public bool SinPausa;

    public static Opciones Leer(string[] args) {
      Opciones o = new Opciones();
      for (int i = 0; i < args.Length; i++) {
        string a = args[i].ToLowerInvariant().TrimStart('-','/');
        if (a == "carga") o.Carga = true;
        else if (a == "sin-carga" || a == "sincarga") o.Carga = false;
        else if (a == "driver") o.InstalarDriver = true;
        else if (a == "sin-driver" || a == "sindriver") o.InstalarDriver = false;
        else if (a == "sin-abrir") o.Abrir = false;
        else if (a == "sin-pausa" || a == "auto") { o.SinPausa = true; if (o.Carga == null) o.Carga = true; if (o.InstalarDriver == null) o.InstalarDriver = false; }
        else if (a == "segundos" && i + 1 < args.Length) { int s; if (int.TryParse(args[++i], out s)) o.Segundos = Math.Max(10, Math.Min(600, s)); }
      }
      return o;
    }
  }
}
