/*
 * Tests the sensor code in two ways. Live tests start a fake device with pipe-separated readings
 * and swap those readings after a delay on a background thread. They then check what Sensores
 * computes from its samples, calling Join before Dispose so the swap has finished. Pure tests pass
 * readings straight to Medidas.De and check which sensor is chosen for each measurement.
 */
using System.Collections.Generic;
using System.Linq;
using SaludPC;
using Xunit;

public class SensoresTests
{
    [Fact]
    public void ReposoTomaLaMedianaYElVcoreMaximo()
    {
        using (EquipoPrueba e = new EquipoPrueba().Sensores("Cpu|CPU|Temperature|CPU Package|90", "Cpu|CPU|Voltage|CPU Core|1.30"))
        {
            Sensores s = new Sensores();
            s.Abrir();
            // La primera muestra (a 1 s) ve 90 °C y 1.30 V; las otras cuatro, 40 °C y 1.20 V.
            var t = e.SensoresDespues(1500, "Cpu|CPU|Temperature|CPU Package|40", "Cpu|CPU|Voltage|CPU Core|1.20");
            // Five samples give temperatures 90, 40, 40, 40, 40, whose median is 40, so the single
            // hot sample is ignored. The voltages 1.30, 1.20, 1.20, 1.20, 1.20 give a maximum of
            // 1.30.
            Medidas m = s.Reposo(5, 1000);
            t.Join();
            s.Dispose();
            Assert.Equal(40, m.CpuTemp);
            Assert.Equal(1.30, m.Vcore.Value, 3);
        }
    }

    [Fact]
    public void LaPruebaDeCargaTomaElMaximoYDejaFueraLasPrimerasMuestras()
    {
        using (EquipoPrueba e = new EquipoPrueba().Sensores("Cpu|CPU|Temperature|CPU Package|90", "Cpu|CPU|Temperature|Core #1 Distance to TjMax|1", "Cpu|CPU|Clock|Core #1|3000"))
        {
            Sensores s = new Sensores();
            s.Abrir();
            // Una muestra cada 2 s: solo la primera ve el arranque caliente.
            var t = e.SensoresDespues(3000, "Cpu|CPU|Temperature|CPU Package|50", "Cpu|CPU|Temperature|Core #1 Distance to TjMax|40", "Cpu|CPU|Clock|Core #1|4000");
            // Sixteen seconds yield eight samples. The swap at 3 s leaves only the first sample at
            // 90 °C, distance 1 and 3000 MHz; the rest read 50 °C, distance 40 and 4000 MHz.
            ResultadoCarga r = s.PruebaCarga(16);
            t.Join();
            s.Dispose();
            Assert.True(r.Hecha);
            Assert.Equal(8, r.Muestras.Count);
            // The extremes include the first sample, but the average, clock and TjMax fraction do
            // not. Counting it would give an average of 55 and a clock of 3875.
            Assert.Equal(90, r.TempMax);
            Assert.Equal(1, r.DistTjMin);
            Assert.Equal(50, r.TempPromedio);
            Assert.Equal(4000, r.ClockProm);
            Assert.Equal(0, r.FraccionEnTj);
        }
    }

    [Fact]
    public void TemperaturaDeCpuPrefiereElEmpaquetadoYSinoLaMasCaliente()
    {
        Assert.Equal(55, Medidas.De(Comun.Lecturas("Cpu|X|Temperature|Core #1|70", "Cpu|X|Temperature|CPU Package|55")).CpuTemp);
        // Sin sensor de empaquetado: el más caliente, sin contar distancias ni límites ni lecturas imposibles.
        Medidas m = Medidas.De(Comun.Lecturas("Cpu|X|Temperature|Core #1|61", "Cpu|X|Temperature|Core #2|64",
            "Cpu|X|Temperature|Core #1 Distance to TjMax|36", "Cpu|X|Temperature|Core #2 Distance to TjMax|33",
            "Cpu|X|Temperature|Core Limit|100", "Cpu|X|Temperature|Core #3|255"));
        Assert.Equal(64, m.CpuTemp);
        Assert.Equal(33, m.CpuDistTj);
        // A package reading of 0 counts as no reading, so CpuTemp stays null.
        Assert.Null(Medidas.De(Comun.Lecturas("Cpu|X|Temperature|CPU Package|0")).CpuTemp);
    }

    [Fact]
    public void FrecuenciaVoltajesYVentiladores()
    {
        Medidas m = Medidas.De(Comun.Lecturas("Cpu|X|Clock|Bus Speed|100", "Cpu|X|Clock|P-Core #1|4800", "Cpu|X|Clock|P-Core #2|4700",
            "Cpu|X|Clock|E-Core #1|3600", "Cpu|X|Voltage|CPU Core|3.1", "SuperIO|Y|Voltage|Vcore|1.1", "SuperIO|Y|Voltage|VBat|3.0",
            "SuperIO|Y|Fan|Chassis Fan|700", "SuperIO|Y|Fan|CPU Fan|0", "SuperIO|Y|Temperature|VRM MOS|60", "SuperIO|Y|Temperature|PCH|50",
            "Memory|M|Temperature|DIMM #1|38", "Memory|M|Temperature|SPD Hub|45"));
        // 4750 is the mean of the two P-cores, 4800 and 4700; the bus speed and the E-core are
        // left out.
        Assert.Equal(4750, m.CpuClock);
        // 3.1 V en la CPU está fuera de 0.2–2.5 V: se descarta y no se toma el del super I/O.
        Assert.Null(m.Vcore);
        Assert.Equal(3.0, m.VBat);
        // Unlike temperature, a fan at 0 rpm is kept as a real reading, and both fans are listed.
        Assert.Equal(0, m.CpuFan);
        Assert.Equal("CPU Fan", m.CpuFanNombre);
        Assert.Equal(2, m.Ventiladores.Count);
        Assert.Equal(60, m.Vrm); Assert.Equal(50, m.Chipset); Assert.Equal(38, m.DimmTemp);
        Assert.Equal(1.1, Medidas.De(Comun.Lecturas("SuperIO|Y|Voltage|Vcore|1.1")).Vcore);
    }

    [Fact]
    public void LasGpuSeAgrupanPorHardware()
    {
        Medidas m = Medidas.De(Comun.Lecturas("GpuNvidia|A|Temperature|GPU Core|50", "GpuIntel|B|Load|D3D 3D|12",
            "GpuNvidia|A|Temperature|GPU Hot Spot|62", "GpuNvidia|A|Fan|GPU Fan|0", "GpuNvidia|A|Temperature|GPU Memory Junction|300"));
        // Gpus are ordered by the first appearance of each hardware name. The 300 °C memory
        // junction is dropped, and a fan at 0 rpm still sets TieneFan.
        Assert.Equal(new[] { "A", "B" }, m.Gpus.Select(g => g.Nombre));
        Assert.Equal(62, m.Gpus[0].Hotspot);
        Assert.Null(m.Gpus[0].Memoria);
        Assert.True(m.Gpus[0].TieneFan);
        Assert.Equal(12, m.Gpus[1].Uso);
        Assert.False(m.Gpus[1].TieneFan);
    }
}
