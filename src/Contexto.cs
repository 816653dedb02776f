using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SaludPC {
  // Estado compartido entre todas las secciones del programa.
  public class Contexto {
    /// <summary>
    /// Shared state filled in by the sections. Inventario sets the CPU and laptop fields, which
    /// later sections read.
    /// </summary>
    public Umbrales U;
    public Reporte R;
    public Sensores S;
    public Opciones Op;
    public Historial Hist;

    public string CpuNombre = "";
    public int CpuNucleos, CpuHilos, CpuBaseMHz;
    public string DirBase;
    public string DirReportes;
    public string NombreBase;
    public bool EsAdmin;
    public bool EsLaptop;
    public bool TieneBateria;
    public bool DriverSensores;

    public Medidas Reposo = new Medidas();
    public ResultadoCarga Carga = new ResultadoCarga();
    public int DiasEventos = 30;

    // Motivo (para mostrar al usuario) de por qué no hay temperaturas o voltajes.
    public string MotivoSinSensor {
      // Checks run in order of cause: without admin rights, the later checks are never reached. S
      // must be non-null when this is read.
      get {
        if (!EsAdmin) return "Ejecuta TorreTia como administrador";
        if (!S.Abierto) return "No se pudo iniciar la lectura de sensores";
        if (!DriverSensores) return "Requiere el driver PawnIO (el programa ofrece instalarlo al iniciar)";
        return "Este equipo no expone ese sensor";
      }
    }
  }

  // Historial de resultados para las tendencias entre ejecuciones.
  public class Historial {
    /// <summary>
    /// datos holds what will be written. anterior keeps the loaded file untouched, so comparisons
    /// always see the previous run.
    /// </summary>
    private Dictionary<string, object> datos = new Dictionary<string, object>();
    private Dictionary<string, object> anterior = new Dictionary<string, object>();
    private string ruta;

    public static Historial Cargar(string ruta) {
      Historial h = new Historial(); h.ruta = ruta;
      try {
        if (System.IO.File.Exists(ruta)) {
          Dictionary<string, object> raiz = Json.Parse(System.IO.File.ReadAllText(ruta, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
          // Both dictionaries share the same per-series objects. Registrar replaces a series in
          // datos with a new object rather than changing it, so anterior stays intact.
          if (raiz != null) { h.anterior = raiz; foreach (KeyValuePair<string, object> kv in raiz) h.datos[kv.Key] = kv.Value; }
        }
      } catch (Exception ex) { Log.Error("Historial", ex); }
      return h;
    }

    public double? Anterior(string serie, string clave) {
      if (string.IsNullOrEmpty(serie)) return null;
      // Reads the previous value at anterior[serie]["v"][clave]. The result is null if any level
      // is missing.
      return Json.Num(anterior, serie, "v", clave);
    }
    public string FechaAnterior(string serie) {
      if (string.IsNullOrEmpty(serie)) return null;
      return Json.Str(anterior, serie, "fecha");
    }
    /// <summary>
    /// An empty series name is ignored, which makes the metric untracked.
    /// </summary>
    public void Registrar(string serie, string clave, double v) {
      if (string.IsNullOrEmpty(serie)) return;
      Dictionary<string, object> punto = datos.ContainsKey(serie) ? datos[serie] as Dictionary<string, object> : null;
      // The first Registrar call for a series in this run replaces the loaded point. Later calls
      // in the same run add to it.
      if (punto == null || !punto.ContainsKey("_nuevo")) {
        // Punto nuevo que sobreescribe el anterior: copia los valores ya registrados
        // en la serie para no perderlos.
        Dictionary<string, object> antes = punto;
        punto = new Dictionary<string, object>();
        // Marcador efímero: solo evita reentrar por la rama de arriba en medio de la
        // corrida; se retira en Guardar() y no debe quedar NUNCA en el JSON que se escribe.
        punto["_nuevo"] = true;
        punto["v"] = new Dictionary<string, object>();
        if (antes != null && antes.ContainsKey("v")) {
          Dictionary<string, object> vp = antes["v"] as Dictionary<string, object>;
          if (vp != null) foreach (KeyValuePair<string, object> kv in vp) ((Dictionary<string, object>)punto["v"])[kv.Key] = kv.Value;
        }
        datos[serie] = punto;
      }
      // The date is written in invariant culture so the file reads the same on any locale.
      punto["fecha"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
      ((Dictionary<string, object>)punto["v"])[clave] = v;
    }
    /// <summary>
    /// Write errors are logged and swallowed, so a failed save never stops the program.
    /// </summary>
    public void Guardar() {
      try {
        // El marcador no pertenece a la serialización del JSON: quitarlo de los
        // puntos ANTES de serializar.
        foreach (KeyValuePair<string, object> kv in datos) {
          Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
          if (p != null) p.Remove("_nuevo");
        }
        // UTF8Encoding(false) writes no BOM.
        System.IO.File.WriteAllText(ruta, Json.Serializar(datos), new System.Text.UTF8Encoding(false));
      } catch (Exception ex) { Log.Error("Guardar historial", ex); }
    }
  }
}
