using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SaludPC;
using Xunit;

// EQUIPO, el registro y la consola son de todo el proceso: las pruebas no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Un equipo de muestra propio de la prueba: una carpeta temporal a la que apunta EQUIPO.</summary>
public sealed class EquipoPrueba : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "equipo_" + Guid.NewGuid().ToString("N"));
    private readonly string antes = Environment.GetEnvironmentVariable("EQUIPO");

    public EquipoPrueba()
    {
        // Las pruebas que tocan la red deben correr dentro de la red sustituta de stubs/equipo.sh.
        Assert.False(string.IsNullOrEmpty(antes), "Ejecuta las pruebas con stubs/equipo.sh");
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("EQUIPO", Dir);
    }

    public EquipoPrueba Archivo(string nombre, string texto)
    {
        string ruta = Path.Combine(Dir, nombre);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        File.WriteAllText(ruta, texto);
        return this;
    }

    /// <summary>wmi.json o eventos.json escritos con comillas simples, para leerlos mejor en las pruebas.</summary>
    public EquipoPrueba Wmi(string json) { return Archivo("wmi.json", json.Replace('\'', '"')); }
    public EquipoPrueba Eventos(string json) { return Archivo("eventos.json", json.Replace('\'', '"')); }

    /// <summary>Líneas de sensores.txt: tipo, hardware, tipo de sensor, nombre, valor.</summary>
    public EquipoPrueba Sensores(params string[] lineas) { return Archivo("sensores.txt", TextoSensores(lineas)); }
    private static string TextoSensores(string[] lineas) { return string.Join("\n", lineas.Select(l => l.Replace('|', '\t'))) + "\n"; }

    /// <summary>Reescribe sensores.txt al cabo de ms milisegundos, mientras el programa mide.</summary>
    public Thread SensoresDespues(int ms, params string[] lineas)
    {
        // Se escribe aparte y se reemplaza de una vez, para que una lectura nunca vea el archivo a medias.
        string ruta = Path.Combine(Dir, "sensores.txt");
        Thread t = new Thread(() => { Thread.Sleep(ms); File.WriteAllText(ruta + ".nuevo", TextoSensores(lineas)); File.Replace(ruta + ".nuevo", ruta, null); });
        t.Start();
        return t;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EQUIPO", antes);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>Una clave del registro de Mono creada por la prueba; al terminar se borra desde la primera que no existía.</summary>
public sealed class ClavePrueba : IDisposable
{
    private readonly RegistryKey raiz;
    private readonly string nueva;
    public readonly RegistryKey Clave;

    public ClavePrueba(RegistryKey raiz, string ruta)
    {
        this.raiz = raiz;
        string[] partes = ruta.Split('\\');
        for (int i = 1; i <= partes.Length && nueva == null; i++)
        {
            string r = string.Join("\\", partes.Take(i));
            using (RegistryKey k = raiz.OpenSubKey(r)) if (k == null) nueva = r;
        }
        Clave = raiz.CreateSubKey(ruta);
    }

    public void Dispose()
    {
        Clave.Dispose();
        if (nueva != null) raiz.DeleteSubKeyTree(nueva);
    }
}

public static class Comun
{
    /// <summary>Un contexto armado como lo arma Program.Diagnosticar, con los reportes en una carpeta temporal.</summary>
    public static Contexto Contexto(string dirReportes = null)
    {
        Contexto c = new Contexto();
        c.Op = Opciones.Leer(new string[0]);
        c.DirBase = AppDomain.CurrentDomain.BaseDirectory;
        c.EsAdmin = true;
        c.U = Umbrales.Cargar(Path.Combine(c.DirBase, "umbrales.json"));
        c.R = new Reporte(c.U);
        c.DiasEventos = (int)c.U.Num("dias_eventos", 30);
        c.DirReportes = dirReportes ?? Path.Combine(Path.GetTempPath(), "reportes_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(c.DirReportes);
        c.NombreBase = "prueba";
        c.Hist = Historial.Cargar(Path.Combine(c.DirReportes, "historial_smart.json"));
        c.S = new Sensores();
        c.S.Abrir();
        return c;
    }

    public static Resultado Fila(Contexto c, string metrica)
    {
        Resultado r = c.R.Resultados.FirstOrDefault(x => x.Metrica.StartsWith(metrica));
        Assert.True(r != null, "Falta la fila " + metrica + " entre: " + string.Join(" | ", c.R.Resultados.Select(x => x.Metrica)));
        return r;
    }

    /// <summary>Fecha CIM (la de WMI) a tantos días de hoy.</summary>
    public static string FechaCim(double dias)
    {
        return DateTime.UtcNow.AddDays(dias).ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".000000+000";
    }

    public static List<Lectura> Lecturas(params string[] lineas)
    {
        return lineas.Select(l => l.Split('|')).Select(p => new Lectura { TipoHw = p[0], Hw = p[1], Tipo = p[2], Nombre = p[3], Valor = double.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture) }).ToList();
    }
}
