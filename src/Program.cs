/*
 * Runs a one-pass health diagnosis of the computer and turns it into an HTML report plus an exit
 * code. Main hooks fatal-error handling and calls Diagnosticar, which fills one shared Contexto
 * (options, thresholds, report, SMART history, sensors) that every check phase reads and writes.
 * Each phase goes through Ejecutar, so a failing phase only logs and warns. Once the phases end,
 * the sensors are disposed, the history is saved, and the report and log are written. A console
 * summary follows, and the worst state becomes exit code 0, 1 or 2, while Main returns 3 when the
 * run is cut short.
 */
using System;
using System.IO;
using System.Text;

namespace SaludPC
{
    public static class Program
    {
        /// <summary>
        /// Shown in the console title, the banner and the header of the fatal error file.
        /// </summary>
        const string Version = "1.1";
        /// <summary>
        /// ErrorFatal can be reached from the catch in Main and from the UnhandledException
        /// handler; this flag lets only the first call write a file and wait for a key.
        /// </summary>
        static bool fatalMostrado;

        [STAThread]
        public static int Main(string[] args)
        {
            Incrustados.Activar();
            // Covers exceptions that never reach the try below, such as ones thrown on other
            // threads; if ExceptionObject is not an Exception, the cast gives null and the message
            // becomes "Error desconocido".
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { ErrorFatal(e.ExceptionObject as Exception); };
            // Exit codes: Diagnosticar gives 0, 1 or 2 from the worst result; 3 means the
            // diagnosis could not finish.
            try { return Diagnosticar(args); }
            catch (Exception ex) { ErrorFatal(ex); return 3; }
        }

        // Una excepción que escapa de las fases deja el rastro en un archivo y un mensaje en la consola.
        static void ErrorFatal(Exception ex)
        {
            if (fatalMostrado) return;
            // The flag is set before any work, so an exception raised inside this method cannot
            // start a second report.
            fatalMostrado = true;
            string texto = ex == null ? "Error desconocido" : ex.ToString();
            string rutaError = null;
            try
            {
                // CarpetaReportes falls back to other folders, and the timestamp goes down to
                // seconds, so fatal errors in different seconds get separate files.
                rutaError = Path.Combine(CarpetaReportes(AppDomain.CurrentDomain.BaseDirectory), "ERROR_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".txt");
                Log.Error("ERROR FATAL", ex);
                // If building the path, logging or writing fails, the catch resets rutaError so
                // the console never points at a file that was not saved.
                File.WriteAllText(rutaError, "NovaHealtPC " + Version + "\r\n" + Environment.MachineName + "\r\n" + DateTime.Now.ToString() + "\r\n\r\n" + texto, new UTF8Encoding(true));
            }
            catch { rutaError = null; }
            // The console part has its own try because ReadKey throws when input is redirected,
            // and nothing may escape from a fatal handler.
            try
            {
                Console.WriteLine();
                Consola.Linea("  NovaHealtPC encontró un error y no pudo terminar el diagnóstico:", ConsoleColor.Red);
                Consola.Linea("  " + (ex == null ? "Error desconocido" : ex.Message), ConsoleColor.Red);
                if (rutaError != null) Consola.Linea("  El detalle se guardó en: " + rutaError, ConsoleColor.Yellow);
                Console.WriteLine();
                Console.Write("  Presiona una tecla para salir...");
                Console.ReadKey(true);
            }
            catch { }
        }

        // ---------------- Diagnóstico ----------------

        static int Diagnosticar(string[] args)
        {
            // Both console settings can throw without a real console window; the diagnosis goes on
            // without them.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            try { Console.Title = "NovaHealtPC " + Version + " - Diagnóstico de salud del equipo"; } catch { }

            // Single context object handed to every phase; later phases and the HTML report read
            // what earlier phases stored in it.
            Contexto c = new Contexto();
            c.Op = Opciones.Leer(args);
            c.DirBase = AppDomain.CurrentDomain.BaseDirectory;
            c.EsAdmin = EsAdmin();
            c.U = Umbrales.Cargar(Path.Combine(c.DirBase, "umbrales.json"));
            c.R = new Reporte(c.U);
            // Read from the key "dias_eventos" with 30 as fallback; the int cast truncates, so
            // 30.9 becomes 30.
            c.DiasEventos = (int)c.U.Num("dias_eventos", 30);
            c.DirReportes = CarpetaReportes(c.DirBase);
            // Limpiar turns "MI PC" into "MI_PC", then "_" and a timestamp to the minute are
            // added; two runs in the same minute share a name, and the later report overwrites the
            // earlier one.
            c.NombreBase = Limpiar(Environment.MachineName) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            // Loaded before the phases so they can compare against earlier readings; saved again
            // only after all phases.
            c.Hist = Historial.Cargar(Path.Combine(c.DirReportes, "historial_smart.json"));

            DateTime inicio = DateTime.Now;
            Console.WriteLine();
            Consola.Titulo("  NovaHealtPC " + Version + " · Diagnóstico de salud del equipo");
            Consola.Linea("  " + Environment.MachineName + " · " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), ConsoleColor.DarkGray);
            Console.WriteLine();

            if (!c.EsAdmin) Consola.Aviso("No se está ejecutando como administrador: faltarán temperaturas, SMART y varios registros. Clic derecho > Ejecutar como administrador.");

            // Sensores: para leerlos hace falta el driver PawnIO. Si no está, se ofrece instalarlo
            // (o se sigue lo indicado en las opciones de línea de comandos).
            c.DriverSensores = PawnIOInstalado();
            // The installer is only offered to an administrator, and only when
            // Incrustados.Herramienta returns a path for it.
            if (!c.DriverSensores && c.EsAdmin)
            {
                string instalador = Incrustados.Herramienta("PawnIO_setup.exe", c.DirBase);
                // A value given on the command line decides without asking; when InstalarDriver is
                // null, the answer from Consola.Preguntar is used.
                if (instalador != null && (c.Op.InstalarDriver ?? Consola.Preguntar("  Para leer temperaturas y voltajes de la CPU y la placa madre se necesita el driver PawnIO\n  (gratuito y de código abierto). Se instala en ESTE equipo y se puede desinstalar después\n  desde Configuración > Aplicaciones. Sin él, el resto del diagnóstico funciona igual. ¿Instalarlo?", false, 30)))
                {
                    Consola.Paso("Abriendo el instalador de PawnIO...");
                    try
                    {
                        System.Diagnostics.ProcessStartInfo psi0 = new System.Diagnostics.ProcessStartInfo(instalador, "-install");
                        psi0.UseShellExecute = true;
                        // WaitForExit blocks until the installer closes so the registry check
                        // below sees the finished install; Start can return null with shell
                        // execute, hence the guard.
                        using (System.Diagnostics.Process p0 = System.Diagnostics.Process.Start(psi0)) { if (p0 != null) p0.WaitForExit(); }
                    }
                    catch (Exception ex) { Log.Error("Instalar PawnIO", ex); Consola.Aviso("No se pudo instalar PawnIO: " + ex.Message); }
                    // Rechecked whether or not the installer succeeded, because the user may have
                    // cancelled it.
                    c.DriverSensores = PawnIOInstalado();
                }
            }
            // Warns only when the library is neither beside the exe nor among the Incrustados
            // resources; the diagnosis still continues.
            if (!File.Exists(Path.Combine(c.DirBase, "LibreHardwareMonitorLib.dll")) && !Incrustados.Existe("dll.LibreHardwareMonitorLib.dll"))
            {
                Consola.Aviso("Este .exe no trae la librería de sensores: no habrá temperaturas, voltajes ni ventiladores.");
                Consola.Aviso("Vuelve a compilar con compilar.bat.");
                c.R.Nota("Este .exe no incluía la librería de sensores (LibreHardwareMonitorLib): no se leyeron temperaturas, voltajes ni ventiladores. Recompila con compilar.bat.");
            }

            Consola.Paso("Iniciando sensores...");
            c.S = new Sensores();
            c.S.Abrir();
            // With closed sensors the phases still run, but the load test below is skipped because
            // it requires Abierto.
            if (!c.S.Abierto) Consola.Aviso("No se pudieron iniciar los sensores: " + c.S.Error);

            Ejecutar("Inventario del equipo", delegate() { Inventario.Ejecutar(c); });

            // Starts as two nulls so that, if the idle phase fails, ChequeoCpu still receives null
            // values instead of an exception.
            double?[] medidasReposo = new double?[2];
            Ejecutar("Midiendo en reposo (unos 10 s, no uses el equipo)...", delegate()
            {
                // The lambda replaces the captured array, so ChequeoCpu later sees the new
                // measurements.
                medidasReposo = ChequeoCpu.MedirReposo();
                c.Reposo = c.S.Reposo(5, 1000);
            });

            // A positive command-line value wins; otherwise "prueba_carga_segundos" is used,
            // falling back to 60, so 0 on the command line gives 60.
            int segundos = c.Op.Segundos > 0 ? c.Op.Segundos : (int)c.U.Num("prueba_carga_segundos", 60);
            // Short-circuit evaluation means the user is never asked when the sensors are closed;
            // a command-line choice skips the question too.
            if (c.S.Abierto && (c.Op.Carga ?? Consola.Preguntar("  ¿Hacer la prueba de carga de " + segundos + " s? Pone la CPU al 100% para medir temperaturas\n  y detectar throttling. Recomendada (en portátiles, conecta el cargador).", true, 20)))
            {
                Consola.Paso("Prueba de carga en curso (" + segundos + " s)...");
                // On failure c.Carga keeps its earlier value, and the report then reads its Hecha
                // flag from that.
                try { c.Carga = c.S.PruebaCarga(segundos); }
                catch (Exception ex) { Log.Error("Prueba de carga", ex); }
            }

            // The two idle readings from above are passed here; either one may still be null.
            Ejecutar("Procesador", delegate() { ChequeoCpu.Ejecutar(c, medidasReposo[0], medidasReposo[1]); });
            Ejecutar("Memoria RAM", delegate() { ChequeoRam.Ejecutar(c); });
            Ejecutar("Tarjeta de video", delegate() { ChequeoGpu.Ejecutar(c); });
            Ejecutar("Placa madre, energía y ventiladores", delegate() { ChequeoPlaca.Ejecutar(c); });
            Ejecutar("Discos (SMART, espacio y rendimiento)...", delegate() { ChequeoDiscos.Ejecutar(c); });
            Ejecutar("Batería", delegate() { ChequeoBateria.Ejecutar(c); });
            Ejecutar("Sistema operativo y estabilidad (puede tardar un minuto)...", delegate() { ChequeoSistema.Ejecutar(c); });
            Ejecutar("Seguridad", delegate() { ChequeoSeguridad.Ejecutar(c); });
            Ejecutar("Red (ping y DNS)...", delegate() { ChequeoRed.Ejecutar(c); });

            // Records for the report whether smartctl was found in the base folder or Windows
            // counters were the SMART source.
            string origenSmart = ChequeoDiscos.RutaSmartctl(c.DirBase) != null ? "smartctl" : "Contadores de Windows";
            // Sensors are released only after the last phase, since the check phases use them.
            c.S.Dispose();
            Incrustados.Limpiar();
            c.Hist.Guardar();

            InfoWindows so = InfoWindows.Leer();
            c.R.Dato("Equipo", Environment.MachineName);
            c.R.Dato("Procesador", c.CpuNombre);
            c.R.Dato("Windows", so.ToString());
            c.R.Dato("Tipo", c.EsLaptop ? "Portátil" : "Escritorio");
            c.R.Dato("Permisos", c.EsAdmin ? "Administrador" : "Usuario normal (datos incompletos)");
            c.R.Dato("Sensores (driver PawnIO)", c.DriverSensores ? "Instalado" : "No instalado");
            c.R.Dato("SMART", origenSmart);
            c.R.Dato("Prueba de carga", c.Carga.Hecha ? c.Carga.Segundos + " s" : "No realizada");
            // Measured from the start at inicio, so the time spent waiting at prompts and during
            // the load test is included.
            c.R.Dato("Duración del diagnóstico", F.N((DateTime.Now - inicio).TotalSeconds, 0) + " s");

            if (!c.EsAdmin) c.R.Nota("NovaHealtPC no se ejecutó como administrador: faltan temperaturas, SMART y varios registros de eventos.");
            if (!c.DriverSensores) c.R.Nota("El driver PawnIO no está instalado: las temperaturas de CPU, voltajes y ventiladores de la placa pueden salir como no disponibles. Las de la GPU sí se leen.");
            if (!c.Carga.Hecha) c.R.Nota("No se hizo la prueba de carga: una lectura en reposo no detecta problemas térmicos ni throttling.");
            // This note is always added, whatever the run found.
            c.R.Nota("Las métricas con historial (sectores reasignados, errores CRC, etc.) comparan contra el reporte anterior del mismo disco guardado en esta carpeta.");

            string html = Path.Combine(c.DirReportes, c.NombreBase + ".html");
            // If the report folder cannot take the file, it is written to the temp folder; a
            // second failure is not caught here and ends in Main's catch with code 3.
            try { File.WriteAllText(html, ReporteHtml.Generar(c), new UTF8Encoding(true)); }
            catch (Exception ex) { Log.Error("Guardar reporte", ex); html = Path.Combine(Path.GetTempPath(), c.NombreBase + ".html"); File.WriteAllText(html, ReporteHtml.Generar(c), new UTF8Encoding(true)); }
            // The log goes next to wherever the HTML ended up, sharing its base name.
            Log.Guardar(Path.Combine(Path.GetDirectoryName(html), c.NombreBase + "_log.txt"));

            Console.WriteLine();
            Estado peor = c.R.Peor();
            Consola.Linea("  Resultado: " + (peor == Estado.Critico ? "HAY PROBLEMAS QUE ATENDER" : peor == Estado.Aviso ? "Funciona, con puntos para vigilar" : "Todo en orden"), peor == Estado.Critico ? ConsoleColor.Red : (peor == Estado.Aviso ? ConsoleColor.Yellow : ConsoleColor.Green));
            Consola.Linea("  " + c.R.Contar(Estado.Critico) + " problemas · " + c.R.Contar(Estado.Aviso) + " para vigilar · " + c.R.Contar(Estado.Ok) + " sanos · " + c.R.Contar(Estado.NoDisponible) + " no disponibles", ConsoleColor.Gray);
            // Critical results are listed before warnings, each group in the order the report
            // holds them.
            foreach (Resultado r in c.R.Resultados) if (r.Estado == Estado.Critico) Consola.Linea("   [X] " + r.Metrica + ": " + r.Valor, ConsoleColor.Red);
            foreach (Resultado r in c.R.Resultados) if (r.Estado == Estado.Aviso) Consola.Linea("   [!] " + r.Metrica + ": " + r.Valor, ConsoleColor.Yellow);
            Console.WriteLine();
            Consola.Linea("  Reporte: " + html, ConsoleColor.Cyan);
            if (c.Op.Abrir) AbrirEnNavegador(html);
            // SinPausa skips the final keypress; the ReadKey is guarded for runs without a
            // console.
            if (!c.Op.SinPausa)
            {
                Console.WriteLine();
                Console.Write("  Presiona una tecla para salir...");
                try { Console.ReadKey(true); } catch { }
            }
            // Critical maps to 2, Aviso to 1 and anything else to 0.
            return peor == Estado.Critico ? 2 : (peor == Estado.Aviso ? 1 : 0);
        }

        static void AbrirEnNavegador(string ruta)
        {
            // El .html debe abrirse con el NAVEGADOR, no con un editor asociado a los .html
            // (p. ej. Adobe Dreamweaver). Se lanza el navegador predeterminado del usuario
            // (protocolo https/http) y, si no se pudiera, Edge o la asociación del archivo.
            string uri = new Uri(ruta).AbsoluteUri;
            // The https association is tried before http; the first command that launches ends the
            // search.
            foreach (string comando in new string[] { ComandoNavegador("https"), ComandoNavegador("http") })
            {
                if (!string.IsNullOrEmpty(comando) && LanzarComando(comando, uri)) return;
            }
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Edge is looked for in both program files folders, 32-bit first.
            string[] respaldo = new string[] { Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"), Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe") };
            foreach (string ruta2 in respaldo)
                if (File.Exists(ruta2)) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta2, uri)); return; } catch (Exception ex) { Log.Error("Abrir con Edge", ex); } }
            // Last resort: the file association, which may still open an editor.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Abrir reporte", ex); }
        }

        // Comando del navegador predeterminado para un protocolo. Devuelve null si no se encuentra.
        static string ComandoNavegador(string protocolo)
        {
            try
            {
                string progId = null;
                // The user's choice for the protocol gives a ProgId; its open command is the
                // default value under ClassesRoot.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + protocolo + @"\UserChoice"))
                    if (k != null) progId = k.GetValue("ProgId") as string;
                if (string.IsNullOrEmpty(progId)) return null;
                using (Microsoft.Win32.RegistryKey k2 = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                    return k2 == null ? null : k2.GetValue(null) as string;
            }
            catch (Exception ex) { Log.Error("Navegador predeterminado", ex); return null; }
        }

        // Sustituye %1/%L/%* por la URL y lanza el ejecutable (solo si es un navegador).
        static bool LanzarComando(string comando, string uri)
        {
            try
            {
                // The command line is split into executable and arguments, either by its leading
                // quotes or by the first ".exe".
                string c = comando.Trim(), ejecutable, argumentos;
                if (c.StartsWith("\""))
                {
                    // For "\"C:\\B\\b.exe\" --nuevo %1", the executable is C:\B\b.exe and the
                    // arguments are "--nuevo %1"; a missing closing quote rejects the command.
                    int fin = c.IndexOf('"', 1);
                    if (fin < 0) return false;
                    ejecutable = c.Substring(1, fin - 1);
                    argumentos = c.Substring(fin + 1).Trim();
                }
                else
                {
                    // Without quotes, the cut is made right after the first ".exe" in any case, so
                    // "C:\B\b.EXE %1" gives "C:\B\b.EXE".
                    int i = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (i < 0) return false;
                    ejecutable = c.Substring(0, i + 4);
                    argumentos = c.Substring(i + 4).Trim();
                }
                // A path still holding environment variables is not expanded, so such commands
                // fail this check and the next option is tried.
                if (!File.Exists(ejecutable)) return false;
                string nombre = Path.GetFileNameWithoutExtension(ejecutable).ToLowerInvariant();
                // Rejects the named editors even when they are registered for https or http.
                if (nombre.Contains("dreamweaver") || nombre == "winword" || nombre == "code" || nombre == "notepad") return false; // no es un navegador
                // A quoted "%1" is replaced by the bare URI first, so no extra quotes stay; with
                // no %1 the URI is appended at the end.
                if (argumentos.Contains("%1")) argumentos = argumentos.Replace("\"%1\"", uri).Replace("%1", uri);
                else argumentos = (argumentos + " " + uri).Trim();
                argumentos = argumentos.Replace("%*", "").Replace("%L", "").Replace("%l", "");
                // Returns true once Start does not throw, without checking that the browser really
                // shows the page.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ejecutable, argumentos));
                return true;
            }
            catch (Exception ex) { Log.Error("Abrir con " + comando, ex); return false; }
        }

        // Una fase que falla no tumba el diagnóstico: se registra y se sigue.
        static void Ejecutar(string nombre, Action accion)
        {
            Consola.Paso(nombre);
            // Any exception is logged and shown as a warning, and the next phase runs with
            // whatever the context already holds.
            try { accion(); }
            catch (Exception ex) { Log.Error(nombre, ex); Consola.Aviso("Error en \"" + nombre + "\": " + ex.Message + " (se continúa con lo demás)"); }
        }

        static bool EsAdmin()
        {
            // Any failure to read the identity counts as not being an administrator.
            try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        public static bool PawnIOInstalado()
        {
            // Both registry views are checked, since the uninstall entry may be in either one
            // depending on the installer and the process bitness.
            Microsoft.Win32.RegistryView[] vistas = new Microsoft.Win32.RegistryView[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 };
            foreach (Microsoft.Win32.RegistryView vista in vistas)
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, vista))
                    using (Microsoft.Win32.RegistryKey k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO"))
                        if (k != null && k.GetValue("DisplayVersion") != null) return true;
                }
                catch { }
            }
            return false;
        }

        static string CarpetaReportes(string dirBase)
        {
            // Candidates in order: a Reportes folder beside the exe, a folder on the desktop, then
            // one under temp.
            string[] candidatos = new string[] { Path.Combine(dirBase, "Reportes"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NovaHealtPC_Reportes"), Path.Combine(Path.GetTempPath(), "NovaHealtPC_Reportes") };
            foreach (string c in candidatos)
            {
                try
                {
                    Directory.CreateDirectory(c);
                    string prueba = Path.Combine(c, ".prueba_escritura");
                    // Creating the folder is not enough, so a test file is written and deleted to
                    // prove the folder accepts writes.
                    File.WriteAllText(prueba, "ok"); File.Delete(prueba);
                    return c;
                }
                catch { }
            }
            // If no candidate accepts a file, the temp path itself is returned without testing it.
            return Path.GetTempPath();
        }

        static string Limpiar(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Any char that is not a letter, digit or hyphen becomes "_", so "PC.OFICINA 2" gives
            // "PC_OFICINA_2"; non-ASCII letters such as "Ñ" are kept.
            foreach (char ch in s) sb.Append(char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_');
            return sb.ToString();
        }
    }
}
