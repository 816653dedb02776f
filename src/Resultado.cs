namespace SaludPC {
  // Una fila del reporte: métrica, valor, estado, rango y detalle.
  public class Resultado {
    /// <summary>
    /// One row per Agregar, Info, Medir or NoDisp call. The caller may change Estado and Detalle
    /// afterwards.
    /// </summary>
    public string Categoria, Metrica, Valor;
    public Estado Estado;
    public string Rango;
    public string Detalle;
  }

  // Umbrales amarillo y rojo de una métrica.
  public class Umbral {
    /// <summary>
    /// NaN means no threshold is set for that level.
    /// </summary>
    public double Amarillo = double.NaN, Rojo = double.NaN;
    public bool MenorEsPeor, RojoSiAumenta;
  }
}
