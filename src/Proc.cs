/*
 * Runs an external program with redirected output and a time limit, collecting its standard output
 * into a SalidaProceso; PowerShell builds a base64 command line and hands it to Ejecutar. A
 * failure to start is logged and comes back as a result instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SaludPC
{
    public class SalidaProceso
    {
        /// <summary>
        /// Stays at -1 when the process timed out or never started; Ejecutado separates a start
        /// failure from a timeout, and Agotado marks the timeout.
        /// </summary>
        public int Codigo = -1;
        public string Texto = "";
        public bool Agotado;
        public bool Ejecutado;
    }

    /// <summary>
    /// Ejecución de programas externos con tiempo límite.
    /// Las salidas se recogen por evento para no llenar el buffer y bloquear el proceso.
    /// </summary>
    public static class Proc
    {
        public static SalidaProceso Ejecutar(string exe, string argumentos, int timeoutMs)
        {
            var r = new SalidaProceso();
            try
            {
                var psi = new ProcessStartInfo(exe, argumentos);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;

                var sb = new StringBuilder();
                using (var p = new Process())
                {
                    p.StartInfo = psi;
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) { sb.AppendLine(e.Data); } };
                    // Standard error is read and discarded so its buffer cannot fill and block the
                    // child.
                    p.ErrorDataReceived += (s, e) => { };
                    p.Start();
                    r.Ejecutado = true;
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout the process is killed and the exit code stays at -1; whatever
                    // output arrived is still returned.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        r.Agotado = true;
                        try { p.Kill(); } catch { }
                    }
                    else
                    {
                        p.WaitForExit(); // asegura vaciado de salidas asíncronas
                        r.Codigo = p.ExitCode;
                    }
                }
                // Read under the same lock the output handler takes.
                lock (sb) { r.Texto = sb.ToString(); }
            }
            catch (Exception ex)
            {
                Log.Error("Proceso " + exe + " " + argumentos, ex);
            }
            return r;
        }

        /// <summary>Ejecuta un comando de PowerShell pasando el texto por -EncodedCommand (sin problemas de comillas).</summary>
        public static SalidaProceso PowerShell(string comando, int timeoutMs)
        {
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            // Falls back to the bare name, resolved through the search path, when the system copy
            // is missing.
            if (!File.Exists(exe)) exe = "powershell.exe";
            // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            byte[] bytes = Encoding.Unicode.GetBytes(comando);
            string b64 = Convert.ToBase64String(bytes);
            return Ejecutar(exe, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutMs);
        }
    }
}
