/*
 * Runs Program.Main end to end on the fake machine and checks its exit code and what it leaves in
 * the Reportes folder next to the test binaries: the HTML report, the log, the SMART history,
 * error traces and the sensor driver install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using SaludPC;
using Xunit;

public class ProgramaTests
{
    static readonly string Reportes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reportes");

    [Fact]
    public void DiagnosticoCompletoEscribeReporteYLoAbreEnElNavegador()
    {
        using (EquipoPrueba e = new EquipoPrueba().Sensores("Cpu|CPU de prueba|Temperature|CPU Package|72", "SuperIO|Chip|Fan|CPU Fan|900"))
        {
            string salida = Path.Combine(e.Dir, "uri.txt"), navegador = Path.Combine(e.Dir, "navegador.sh");
            // The fake browser writes the URI it receives to uri.txt; the registry keys below make
            // it the https handler through a UserChoice ProgId whose open command passes %1.
            File.WriteAllText(navegador, "#!/bin/sh\necho \"$1\" > '" + salida + "'\n");
            Process.Start("chmod", "+x " + navegador).WaitForExit();
            if (Directory.Exists(Reportes)) Directory.Delete(Reportes, true);
            int codigo;
            using (ClavePrueba uc = new ClavePrueba(Registry.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
            using (ClavePrueba cmd = new ClavePrueba(Registry.ClassesRoot, @"NavegadorDePrueba\shell\open\command"))
            {
                uc.Clave.SetValue("ProgId", "NavegadorDePrueba");
                cmd.Clave.SetValue("", "\"" + navegador + "\" \"%1\"");
                codigo = Program.Main(new[] { "--sin-pausa", "--sin-carga", "--sin-driver" });
                // The browser is started without waiting, so the test polls up to 50 times at 100
                // ms, five seconds in all.
                for (int i = 0; i < 50 && !File.Exists(salida); i++) Thread.Sleep(100);
            }

            string html = Directory.GetFiles(Reportes, "*.html").Single();
            string texto = System.Net.WebUtility.HtmlDecode(File.ReadAllText(html));
            // 72 °C en reposo supera el rojo de cpu_temp_reposo (65).
            Assert.Contains("<tr class=\"cr\"><td class=\"m\">Temperatura en reposo</td><td class=\"v\">72 °C</td>", texto);
            // The exit code must equal the worst row: 2 when any row has class cr, 1 for av,
            // otherwise 0.
            int peor = texto.Contains("<tr class=\"cr\">") ? 2 : texto.Contains("<tr class=\"av\">") ? 1 : 0;
            Assert.Equal(2, peor);
            Assert.Equal(peor, codigo);
            Assert.Single(Directory.GetFiles(Reportes, "*_log.txt"));
            Assert.True(File.Exists(Path.Combine(Reportes, "historial_smart.json")));
            Assert.Equal(new Uri(html).AbsoluteUri, File.ReadAllText(salida).Trim());
        }
    }

    [Fact]
    public void OfreceElDriverDeSensoresYLoInstala()
    {
        using (new EquipoPrueba())
        {
            Assert.False(Program.PawnIOInstalado());
            if (Directory.Exists(Reportes)) Directory.Delete(Reportes, true);
            try
            {
                Program.Main(new[] { "--sin-pausa", "--sin-carga", "--driver", "--sin-abrir" });
                Assert.True(Program.PawnIOInstalado());
                string texto = System.Net.WebUtility.HtmlDecode(File.ReadAllText(Directory.GetFiles(Reportes, "*.html").Single()));
                Assert.Contains("<div><span>Sensores (driver PawnIO)</span>Instalado</div>", texto);
            }
            finally
            {
                // Removing the uninstall key afterwards leaves PawnIO reported as not installed
                // for later runs.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    hklm.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO", false);
            }
        }
    }

    [Fact]
    public void UnErrorFatalDevuelve3YDejaElRastro()
    {
        // Going back one second tolerates file time resolution, so the trace written by this call
        // of Main(null) is found among older ones.
        DateTime antes = DateTime.Now.AddSeconds(-1);
        Assert.Equal(3, Program.Main(null));
        Assert.Contains(Directory.GetFiles(Reportes, "ERROR_*.txt"), f => File.GetLastWriteTime(f) >= antes);
    }
}
