/*
 * Checks how Umbrales lays a user JSON file over its built-in thresholds, grades values against
 * yellow and red limits, and renders those limits as text.
 */
using System.IO;
using SaludPC;
using Xunit;

public class UmbralesTests
{
    /// <summary>
    /// Writes the JSON to a temporary file, loads it and deletes the file in finally, so the file
    /// is removed even if Cargar throws.
    /// </summary>
    static Umbrales Usuario(string json)
    {
        string ruta = Path.GetTempFileName();
        File.WriteAllText(ruta, json);
        try { return Umbrales.Cargar(ruta); } finally { File.Delete(ruta); }
    }

    [Fact]
    public void ElArchivoDelUsuarioCambiaSoloLoQueNombra()
    {
        Umbrales u = Usuario("{ \"dias_eventos\": 7, \"metricas\": { \"ram_uso_pct\": { \"amarillo\": 50, \"rojo\": 60 } } }");
        Assert.Equal(7, u.Num("dias_eventos", 30));
        // 65 is above the user's red limit of 60, though still below the built-in yellow limit of
        // 70.
        Assert.Equal(Estado.Critico, u.Evaluar("ram_uso_pct", 65));
        // Lo que no nombra sigue con los valores internos.
        Assert.Equal(60, u.Num("prueba_carga_segundos", 0));
        Assert.Equal(Estado.Aviso, u.Evaluar("cpu_temp_reposo", 60));
        Assert.Equal("www.microsoft.com", u.Texto("dns_prueba", ""));
        Assert.EndsWith(".tmp", u.Origen);
    }

    [Fact]
    public void UnArchivoRotoDejaLosValoresInternosYLoDice()
    {
        // With truncated JSON, 80 lies between the built-in limits of 70 and 85, so the result is
        // Aviso.
        Umbrales u = Usuario("{ \"metricas\": { \"ram_uso_pct\": ");
        Assert.Equal(Estado.Aviso, u.Evaluar("ram_uso_pct", 80));
        Assert.Contains("error de formato", u.Origen);
    }

    [Theory]
    [InlineData("ram_uso_pct", 70, Estado.Ok)]          // amarillo 70, rojo 85: los límites son estrictos
    [InlineData("ram_uso_pct", 85, Estado.Aviso)]
    [InlineData("ram_uso_pct", 85.1, Estado.Critico)]
    [InlineData("disco_libre_pct", 20, Estado.Ok)]      // menor_es_peor: amarillo 20, rojo 10
    [InlineData("disco_libre_pct", 10, Estado.Aviso)]
    [InlineData("disco_libre_pct", 9, Estado.Critico)]
    [InlineData("smart_crc", 1000, Estado.Aviso)]       // solo amarillo: nunca llega a rojo
    [InlineData("no_existe", 1, Estado.Info)]
    public void Evaluar(string clave, double valor, Estado esperado)
    {
        // Each case loads from a path that does not exist, so only the built-in limits apply.
        Assert.Equal(esperado, Umbrales.Cargar("no-existe.json").Evaluar(clave, valor));
    }

    [Theory]
    [InlineData("ram_uso_pct", "%", "🟢 ≤70% · 🟡 ≤85% · 🔴 >85%")]
    [InlineData("ram_errores", "", "🟢 ≤0 · 🔴 >0")]
    [InlineData("smart_crc", "", "🟢 ≤0 · 🟡 >0 · 🔴 si aumenta")]
    [InlineData("vbat", " V", "🟢 ≥2.9 V · 🟡 ≥2.7 V · 🔴 <2.7 V")]
    [InlineData("no_existe", "", "")]
    public void TextoDelRango(string clave, string unidad, string esperado)
    {
        // A key with a single limit has no yellow band, and smart_crc's red band is worded as an
        // increase rather than a number.
        Assert.Equal(esperado, Umbrales.Cargar("no-existe.json").Rango(clave, unidad));
    }
}
