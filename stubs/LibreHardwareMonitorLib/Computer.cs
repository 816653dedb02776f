// Sustituto de LibreHardwareMonitorLib para equipos sin sensores (este paquete no se sirve aquí).
// Solo tiene lo que usa src/PuenteLhm.cs. Las lecturas salen de sensores.txt en la carpeta que
// nombra la variable de entorno EQUIPO: una por línea, separada por tabuladores:
// tipo de hardware, nombre del hardware, tipo de sensor, nombre del sensor, valor (cultura invariante).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, Motherboard, SuperIO, EmbeddedController, Cooler, Memory, Battery, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Temperature, Voltage, Fan, Clock, Load }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }

        private readonly List<IHardware> hardware = new List<IHardware>();
        public IList<IHardware> Hardware { get { return hardware.AsReadOnly(); } }

        // Un hardware por cada (tipo, nombre) del archivo, si su grupo está habilitado; sus sensores
        // se leen en cada Update, que el programa llama antes de leerlos.
        public void Open()
        {
            hardware.Clear();
            foreach (Linea l in Linea.LeerArchivo())
            {
                if (!Habilitado(l.TipoHw) || hardware.Exists(h => h.HardwareType == l.TipoHw && h.Name == l.Hw)) continue;
                hardware.Add(new Equipo(l.TipoHw, l.Hw));
            }
        }

        public void Close() { hardware.Clear(); }

        private bool Habilitado(HardwareType t)
        {
            switch (t)
            {
                case HardwareType.Cpu: return IsCpuEnabled;
                case HardwareType.GpuNvidia: case HardwareType.GpuAmd: case HardwareType.GpuIntel: return IsGpuEnabled;
                case HardwareType.Memory: return IsMemoryEnabled;
                case HardwareType.Cooler: return IsControllerEnabled;
                case HardwareType.Battery: return true;
                default: return IsMotherboardEnabled;
            }
        }
    }

    internal class Sensor : ISensor
    {
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; set; }
    }

    internal class Equipo : IHardware
    {
        public string Name { get; private set; }
        public HardwareType HardwareType { get; private set; }
        public ISensor[] Sensors { get; private set; }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }

        public Equipo(HardwareType tipo, string nombre) { HardwareType = tipo; Name = nombre; Sensors = new ISensor[0]; }

        // Vuelve a leer el archivo: un valor cambiado durante la prueba de carga se ve en la siguiente muestra.
        public void Update()
        {
            List<ISensor> l = new List<ISensor>();
            foreach (Linea x in Linea.LeerArchivo())
                if (x.TipoHw == HardwareType && x.Hw == Name) l.Add(new Sensor { SensorType = x.Tipo, Name = x.Nombre, Value = x.Valor });
            Sensors = l.ToArray();
        }
    }

    internal class Linea
    {
        public HardwareType TipoHw;
        public string Hw, Nombre;
        public SensorType Tipo;
        public float Valor;

        public static List<Linea> LeerArchivo()
        {
            List<Linea> r = new List<Linea>();
            string dir = Environment.GetEnvironmentVariable("EQUIPO");
            string ruta = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "sensores.txt");
            if (ruta == null || !File.Exists(ruta)) return r;
            foreach (string texto in File.ReadAllLines(ruta))
            {
                string[] p = texto.Split('\t');
                if (p.Length < 5) continue;
                r.Add(new Linea
                {
                    TipoHw = (HardwareType)Enum.Parse(typeof(HardwareType), p[0].Trim()),
                    Hw = p[1].Trim(),
                    Tipo = (SensorType)Enum.Parse(typeof(SensorType), p[2].Trim()),
                    Nombre = p[3].Trim(),
                    Valor = float.Parse(p[4].Trim(), CultureInfo.InvariantCulture),
                });
            }
            return r;
        }
    }
}
