/*
 * Builds the network section. It scans physical wired and Wi-Fi adapters that are up, reports
 * their link speed, sums their error and discard counters, and picks one IPv4 gateway, preferring
 * a wired adapter's gateway over a Wi-Fi one. It then reports the Wi-Fi signal, pings the gateway
 * 10 times and each configured internet target 50 times through HacerPing, and times a DNS lookup.
 * The router ping threshold key depends on whether the chosen gateway sits on Wi-Fi or cable.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SaludPC
{
    public static class ChequeoRed
    {
        /// <summary>
        /// Treats an adapter as virtual when its lowercased description plus name contains any
        /// keyword, for example "Hyper-V Virtual Ethernet Adapter" matches "virtual".
        /// </summary>
        private static bool Virtual(NetworkInterface ni)
        {
            string d = (ni.Description + " " + ni.Name).ToLowerInvariant();
            string[] claves = { "virtual", "hyper-v", "vmware", "virtualbox", "vpn", "tap-",
                                "tunnel", "loopback", "bluetooth", "wan miniport", "pseudo", "zerotier", "tailscale", "wireguard", "npcap" };
            foreach (string k in claves) if (d.Contains(k)) return true;
            return false;
        }

        public static void Ejecutar(Contexto c)
        {
            Reporte R = c.R;
            R.Seccion("Red");

            NetworkInterface elegido = null;
            IPAddress gateway = null;
            long errores = 0, descartados = 0;
            bool hayUp = false;

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // A failure while reading one adapter is logged, and the scan moves on to the next
                // adapter.
                try
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || Virtual(ni)) continue;
                    bool wifi = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                    bool cable = ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                              || ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                              || ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT;
                    // Only Wi-Fi and the three Ethernet types count. If none of them is up, hayUp
                    // stays false and the section ends early below.
                    if (!wifi && !cable) continue;
                    hayUp = true;

                    // Speed is in bits per second, so 1000000000 becomes 1000 Mbps.
                    double mbps = ni.Speed / 1e6;
                    if (cable) R.Medir("Velocidad del enlace por cable · " + ni.Description, "red_enlace_mbps", mbps, " Mbps", 0,
                        "Un enlace de 100 Mbps en una tarjeta Gigabit casi siempre es un cable o puerto dañado");
                    else R.Info("Velocidad del enlace Wi-Fi · " + ni.Description, F.N(mbps, 0) + " Mbps", "Velocidad negociada con el router");

                    IPv4InterfaceStatistics st = ni.GetIPv4Statistics();
                    // Counters are summed across all qualifying adapters, not only the one whose
                    // gateway is chosen.
                    errores += st.IncomingPacketsWithErrors + st.OutgoingPacketsWithErrors;
                    descartados += st.IncomingPacketsDiscarded + st.OutgoingPacketsDiscarded;

                    foreach (GatewayIPAddressInformation gw in ni.GetIPProperties().GatewayAddresses)
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any))
                            if (gateway == null || (cable && elegido != null && elegido.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                            { gateway = gw.Address; elegido = ni; }
                }
                catch (Exception ex) { Log.Error("Adaptador " + ni.Description, ex); }
            }

            if (!hayUp)
            {
                R.Agregar("Conexión de red", "Sin conexión", Estado.Critico, "",
                    "No hay adaptadores de red por cable ni Wi-Fi conectados.");
                return;
            }

            // Señal Wi-Fi (perfil activo vía WLAN API nativa)
            List<int> seniales = Wlan.Rssi();
            if (seniales.Count > 0)
            {
                // Keeps the strongest reading, the one closest to 0 dBm.
                int mejor = seniales[0];
                foreach (int s in seniales) if (s > mejor) mejor = s;
                R.Medir("Señal Wi-Fi", "wifi_dbm", mejor, " dBm", 0, "Más cerca de 0 es mejor");
            }

            bool conWifi = elegido != null && elegido.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            string clave = conWifi ? "ping_router_wifi_ms" : "ping_router_cable_ms";

            if (gateway != null)
            {
                // r[0] is the mean round trip of the replies and r[1] the loss percentage. Any
                // reply at all, meaning loss under 100, gets scored.
                double[] r = HacerPing(gateway, 10);
                if (r[1] < 100) R.Medir("Ping al router (" + gateway + ")", clave, r[0], " ms", 1, (conWifi ? "Por Wi-Fi" : "Por cable") + " · pérdida " + F.N(r[1], 0) + "%");
                else R.Agregar("Ping al router (" + gateway + ")", "Sin respuesta", Estado.Aviso, R.U.Rango(clave, " ms"),
                    "Algunos routers no responden al ping; si internet funciona, no es un problema.");
            }
            else R.NoDisp("Ping al router", "No hay puerta de enlace configurada", clave, " ms");

            // Dos destinos: un solo destino puede caerse por sí solo y no es culpa de la máquina
            double mejorInternet = double.MaxValue;
            double enviados = 0, perdidos = 0;
            string mejorDestino = "";
            List<string> usados = new List<string>();
            foreach (string d in c.U.Lista("ping_destinos"))
            {
                IPAddress ip;
                // Entries that do not parse as IP addresses are skipped and add nothing to the
                // totals.
                if (!IPAddress.TryParse(d, out ip)) continue;
                double[] r = HacerPing(ip, 50);
                // Loss percent is turned back into packets, so 4% of 50 is 2. Totals span all
                // targets: 2 lost to one target and 0 to another gives 2 of 100, or 2%.
                enviados += 50; perdidos += Math.Round(r[1] * 50 / 100.0);
                usados.Add(d);
                // Only targets that answered can be chosen, and the lowest mean round trip wins.
                if (r[1] < 100 && r[0] < mejorInternet) { mejorInternet = r[0]; mejorDestino = d; }
            }
            // With no valid target enviados is 0, so loss is taken as 100 and the critical row
            // follows.
            double perdida = enviados > 0 ? (perdidos / enviados) * 100.0 : 100;
            if (enviados > 0 && perdida < 100)
            {
                R.Medir("Ping a internet (" + mejorDestino + ")", "ping_internet_ms", mejorInternet, " ms", 0, "Promedio de 50 paquetes al destino más rápido");
                R.Medir("Pérdida de paquetes", "perdida_paquetes_pct", perdida, "%", 1, F.N(perdidos, 0) + " de " + F.N(enviados, 0) + " paquetes hacia " + string.Join(" y ", usados.ToArray()));
            }
            else R.Agregar("Ping a internet", "Sin respuesta", Estado.Critico, R.U.Rango("ping_internet_ms", " ms"),
                "No hay salida a internet o un firewall bloquea el ping.");

            R.Medir("Errores del adaptador desde el arranque", "red_errores", errores, "", 0, "Paquetes descartados: " + F.N(descartados, 0) + " (informativo)");

            string host = c.U.Texto("dns_prueba", "www.microsoft.com");
            try
            {
                // The stopwatch times only the lookup. An empty result or an exception is reported
                // as a critical failure with the host name.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                IPAddress[] dns = Dns.GetHostAddresses(host);
                sw.Stop();
                if (dns.Length > 0) R.Medir("Resolución DNS", "dns_ms", sw.Elapsed.TotalMilliseconds, " ms", 0, host);
                else R.Agregar("Resolución DNS", "Falla", Estado.Critico, R.U.Rango("dns_ms", " ms"), host);
            }
            catch (Exception ex) { R.Agregar("Resolución DNS", "Falla", Estado.Critico, R.U.Rango("dns_ms", " ms"), host + ": " + ex.Message); }
        }

        /// <summary>
        /// Sends n pings, each with a 1000 ms timeout and a 50 ms pause after it, and ignores
        /// individual failures. For example, 7 replies out of 10 totalling 140 ms return {20, 30}.
        /// With no replies the mean is 0 and the loss is 100.
        /// </summary>
        private static double[] HacerPing(IPAddress ip, int n)
        {
            int ok = 0;
            double suma = 0;
            try
            {
                using (Ping pg = new Ping())
                    for (int i = 0; i < n; i++)
                    {
                        try { PingReply r = pg.Send(ip, 1000); if (r != null && r.Status == IPStatus.Success) { ok++; suma += r.RoundtripTime; } }
                        catch { }
                        Thread.Sleep(50);
                    }
            }
            catch (Exception ex) { Log.Error("Ping " + ip, ex); }
            double media = ok > 0 ? suma / ok : 0;
            return new double[] { media, (n - ok) * 100.0 / n };
        }
    }
}
