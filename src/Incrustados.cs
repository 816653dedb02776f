using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace SaludPC {
  // ----------------------------------------------------------------------------
  // Incrustados.cs — Mecanismos de carga e instalación de recursos embebidos

  /// <summary>
  /// Resuelve las dependencias .NET incrustadas dentro del ejecutable (recursos dll.*.dll)
  /// y expone helpers para extraer recursos a disco (herramientas externas, etc.).
  /// Centraliza toda la lógica de resolución de ensamblados y extracción de recursos.
  /// </summary>
  public static class Incrustados {

    /// <summary>Nombre base del archivo ejecutable (para mensajes y rutas).</summary>
    public const string Nombre = "TorreTia";

    /// <summary>
    /// The cache is keyed by simple assembly name, case-insensitive, so each name resolves to the
    /// same Assembly for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, Assembly> cargados = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
    private static readonly object candado = new object();

    /// <summary>Se llama una sola vez al arrancar; registra la resolución de las dependencias incrustadas.</summary>
    public static void Activar() {
      // Must be registered before any code that uses an embedded dependency runs, or loading that
      // code fails first.
      AppDomain.CurrentDomain.AssemblyResolve += Resolver;
    }

    /// <summary>
    /// Returns null to let the normal load failure happen when nothing matches.
    /// </summary>
    private static Assembly Resolver(object sender, ResolveEventArgs args) {
      string name;
      try { name = new AssemblyName(args.Name).Name; } catch { return null; }
      // Satellite resource assemblies are never embedded. Returning null lets the runtime fall
      // back to the neutral resources.
      if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null; // recursos satélite: que los busque en disco
      // The lock serializes concurrent resolves, so one name is never loaded twice.
      lock (candado) {
        Assembly cache; if (cargados.TryGetValue(name, out cache)) return cache;
        // Buscar una versión ya cargada en el proceso (p. ej. System.Web.Extensions de la
        // propia .NET Framework), y solo si no existe, cargar la dll incrustada.
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
          // An assembly that throws while reporting its name is skipped.
          try { if (string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)) { cargados[name] = a; return a; } } catch { }
        }
        // Embedded dependencies are expected under the resource name "dll.<Name>.dll".
        byte[] dll = Bytes("dll." + name + ".dll");
        if (dll == null) return null;
        try { Assembly a = Assembly.Load(dll); cargados[name] = a; return a; }
        catch (Exception ex) { Log.Error("Cargar " + name + " incrustado", ex); return null; }
      }
    }

    // ---- Lectura / extracción de recursos ----

    /// <summary>Devuelve el contenido binario de un recurso embebido (null si no existe).</summary>
    public static byte[] Bytes(string recurso) {
      try {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso)) {
          if (s == null) return null;
          using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }
      } catch { return null; }
    }

    /// <summary>
    /// The BOM is stripped so that text starting with U+FEFF compares and parses cleanly.
    /// </summary>
    public static string Texto(string recurso) {
      byte[] b = Bytes(recurso); if (b == null) return null;
      return new UTF8Encoding(false).GetString(b).TrimStart('\uFEFF');
    }

    public static bool Existe(string recurso) {
      try {
        foreach (string r in Assembly.GetExecutingAssembly().GetManifestResourceNames()) if (string.Equals(r, recurso, StringComparison.OrdinalIgnoreCase)) return true;
      } catch { }
      return false;
    }

    /// <summary>
    /// Ruta de una herramienta externa: usa la que está junto al programa (la carpeta base
    /// o tools\), y si no existe ahí la extrae a %TEMP% desde los recursos incrustados.
    /// </summary>
    public static string Herramienta(string archivo, string dirBase) {
      // A copy next to the program, or in its tools folder, takes priority over the embedded one.
      string[] candidatos = { Path.Combine(dirBase, archivo), Path.Combine(dirBase, "tools", archivo) };
      foreach (string c in candidatos) if (File.Exists(c)) return c;
      byte[] data = Bytes("tools." + archivo);
      if (data == null) return null;
      try {
        // The folder name includes the assembly version, so builds with different tool versions do
        // not share files.
        string d = Path.Combine(Path.GetTempPath(), "TorreTia_" + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
        Directory.CreateDirectory(d);
        string dest = Path.Combine(d, archivo);
        // The file is rewritten only if it is missing or its size differs. A same-size change is
        // not detected.
        if (!File.Exists(dest) || new FileInfo(dest).Length != data.Length) File.WriteAllBytes(dest, data);
        return dest;
      } catch (Exception ex) { Log.Error("Extraer " + archivo, ex); return null; }
    }

    /// <summary>Borra la carpeta temporal donde se extraen herramientas/driver (al cerrar el programa).</summary>
    public static void Limpiar() {
      try {
        // This must build the same path as Herramienta, or the extracted files stay behind.
        string d = Path.Combine(Path.GetTempPath(), "TorreTia_" + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
        if (Directory.Exists(d)) Directory.Delete(d, true);
      } catch { }
    }
  }
}
