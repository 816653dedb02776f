/*
 * Loads health-check thresholds from JSON and turns numeric readings into Ok, Aviso or Critico
 * states. It also collects those readings into a report and prints progress and prompts to the
 * console. Umbrales.Cargar reads the embedded or internal defaults first and then lets a user file
 * override them. Reporte takes that Umbrales object; each Medir call formats the value, evaluates
 * it and adds a range text. Every row is filed under whatever section was last set with Seccion.
 * Peor and Contar then summarise the rows, while Consola handles the coloured output, the live
 * load bar and the timed yes/no question.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
namespace SaludPC
{
    /// <summary>
    /// Holds two JSON roots plus a merged, case-insensitive table of per-metric bounds. Plain
    /// settings are looked up in the user root first and in the default root second.
    /// </summary>
    public class Umbrales
    {
        // Raiz del JSON cargado (usuario + compilados)
        private IDictionary<string, object> raiz, raizDefecto;
        /// <summary>
        /// Filled first from the defaults and then from the user file, so a user entry replaces the
        /// whole default Umbral for that key. A user entry that omits "rojo" does not inherit the
        /// default red bound; it keeps whatever Rojo a new Umbral has.
        /// </summary>
        private readonly Dictionary<string, Umbral> metricas = new Dictionary<string, Umbral>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Describes where the thresholds came from: the user file path, the internal values, or
        /// the internal values with a note that the user file failed to parse.
        /// </summary>
        public string Origen = "valores internos";

        // Umbrales internos, usados si no hay umbrales.json incrustado
        private const string JsonInterno =
            "{\r\n" +
            "  \"_ayuda\": \"Umbrales de SaludPC. Puedes editar este archivo sin recompilar. Regla normal: verde si valor <= amarillo, amarillo si valor <= rojo, rojo si valor > rojo. Con menor_es_peor=true: verde si valor >= amarillo, amarillo si valor >= rojo, rojo si valor < rojo. rojo_si_aumenta=true: se pone en rojo si el valor crecio desde el reporte anterior de ese mismo disco.\",\r\n" +
            "\r\n" +
            "  \"prueba_carga_segundos\": 60,\r\n" +
            "  \"dias_eventos\": 30,\r\n" +
            "  \"dias_errores_sistema\": 7,\r\n" +
            "  \"dias_aviso_fin_soporte\": 60,\r\n" +
            "  \"ping_destinos\": [\"1.1.1.1\", \"8.8.8.8\"],\r\n" +
            "  \"dns_prueba\": \"www.microsoft.com\",\r\n" +
            "  \"cpu_margen_tjmax\": 3,\r\n" +
            "  \"servicios_ignorar\": [\"sppsvc\", \"gupdate\", \"edgeupdate\", \"MapsBroker\", \"RemoteRegistry\", \"WbioSrvc\", \"tiledatamodelsvc\", \"GoogleUpdaterService\", \"GoogleUpdaterInternalService\", \"MicrosoftEdgeElevationService\", \"clr_optimization_v4.0.30319_32\", \"clr_optimization_v4.0.30319_64\", \"TPMProvisioningService\", \"sppsvc\", \"edgeupdatem\", \"MozillaMaintenance\"],\r\n" +
            "\r\n" +
            "  \"soporte_windows\": {\r\n" +
            "    \"_comentario\": \"Fin de soporte por numero de build. hogar_pro = Home/Pro; empresa = Enterprise/Education; ltsc = Enterprise LTSC. Actualiza cuando Microsoft publique nuevas versiones.\",\r\n" +
            "    \"hogar_pro\": { \"19045\": \"2025-10-14\", \"22000\": \"2023-10-10\", \"22621\": \"2024-10-08\", \"22631\": \"2025-11-11\", \"26100\": \"2026-10-13\", \"26200\": \"2027-10-12\" },\r\n" +
            "    \"empresa\":   { \"19045\": \"2025-10-14\", \"22000\": \"2024-10-08\", \"22621\": \"2025-10-14\", \"22631\": \"2026-11-10\", \"26100\": \"2027-10-12\", \"26200\": \"2028-10-10\" },\r\n" +
            "    \"ltsc\":      { \"17763\": \"2029-01-09\", \"19044\": \"2027-01-12\", \"26100\": \"2029-10-09\" }\r\n" +
            "  },\r\n" +
            "\r\n" +
            "  \"metricas\": {\r\n" +
            "    \"cpu_temp_reposo\":           { \"amarillo\": 50,   \"rojo\": 65 },\r\n" +
            "    \"cpu_temp_reposo_laptop\":    { \"amarillo\": 60,   \"rojo\": 70 },\r\n" +
            "    \"cpu_temp_carga\":            { \"amarillo\": 80,   \"rojo\": 90 },\r\n" +
            "    \"cpu_uso_reposo\":            { \"amarillo\": 15,   \"rojo\": 40 },\r\n" +
            "    \"cpu_cola_por_nucleo\":       { \"amarillo\": 2,    \"rojo\": 4 },\r\n" +
            "    \"cpu_frecuencia_carga_pct\":  { \"amarillo\": 100,  \"rojo\": 90, \"menor_es_peor\": true },\r\n" +
            "    \"cpu_vcore\":                 { \"amarillo\": 1.40, \"rojo\": 1.50 },\r\n" +
            "    \"whea_corregidos\":           { \"amarillo\": 0,    \"rojo\": 2 },\r\n" +
            "\r\n" +
            "    \"ram_uso_pct\":               { \"amarillo\": 70,   \"rojo\": 85 },\r\n" +
            "    \"ram_comprometida_pct\":      { \"amarillo\": 80,   \"rojo\": 90 },\r\n" +
            "    \"ram_paginas_seg\":           { \"amarillo\": 500,  \"rojo\": 1000 },\r\n" +
            "    \"ram_errores\":               { \"amarillo\": 0,    \"rojo\": 0 },\r\n" +
            "    \"ram_temp\":                  { \"amarillo\": 55,   \"rojo\": 80 },\r\n" +
            "\r\n" +
            "    \"disco_libre_pct\":           { \"amarillo\": 20,   \"rojo\": 10, \"menor_es_peor\": true },\r\n" +
            "    \"disco_libre_gb_sistema\":    { \"amarillo\": 25,   \"rojo\": 15, \"menor_es_peor\": true },\r\n" +
            "    \"disco_respuesta_ms_hdd\":    { \"amarillo\": 10,   \"rojo\": 25 },\r\n" +
            "    \"disco_respuesta_ms_ssd\":    { \"amarillo\": 2,    \"rojo\": 25 },\r\n" +
            "    \"disco_activo_reposo_pct\":   { \"amarillo\": 10,   \"rojo\": 90 },\r\n" +
            "    \"disco_errores_eventos\":     { \"amarillo\": 0,    \"rojo\": 3 },\r\n" +
            "    \"ntfs_errores\":              { \"amarillo\": 0,    \"rojo\": 0 },\r\n" +
            "    \"fragmentacion_hdd_pct\":     { \"amarillo\": 10,   \"rojo\": 20 },\r\n" +
            "\r\n" +
            "    \"hdd_05_reasignados\":        { \"amarillo\": 0,    \"rojo\": 10, \"rojo_si_aumenta\": true },\r\n" +
            "    \"smart_pendientes\":          { \"amarillo\": 0,    \"rojo\": 0 },\r\n" +
            "    \"smart_incorregibles_offline\": { \"amarillo\": 0,  \"rojo\": 0 },\r\n" +
            "    \"smart_incorregibles_reportados\": { \"amarillo\": 0, \"rojo\": 0 },\r\n" +
            "    \"smart_crc\":                 { \"amarillo\": 0,    \"rojo_si_aumenta\": true },\r\n" +
            "    \"smart_reintentos_giro\":     { \"amarillo\": 0,    \"rojo\": 0 },\r\n" +
            "    \"smart_timeouts\":            { \"amarillo\": 0,    \"rojo_si_aumenta\": true },\r\n" +
            "    \"smart_eventos_reasignacion\": { \"amarillo\": 0,   \"rojo_si_aumenta\": true },\r\n" +
            "    \"hdd_temp\":                  { \"amarillo\": 45,   \"rojo\": 55 },\r\n" +
            "    \"hdd_horas\":                 { \"amarillo\": 25000, \"rojo\": 40000 },\r\n" +
            "\r\n" +
            "    \"ssd_vida_pct\":              { \"amarillo\": 50,   \"rojo\": 10, \"menor_es_peor\": true },\r\n" +
            "    \"ssd_reserva_normalizado\":   { \"amarillo\": 90,   \"rojo\": 10, \"menor_es_peor\": true },\r\n" +
            "    \"ssd_fallos_prog_borrado\":   { \"amarillo\": 0,    \"rojo_si_aumenta\": true },\r\n" +
            "    \"ssd_05_reasignados\":        { \"amarillo\": 0,    \"rojo\": 50, \"rojo_si_aumenta\": true },\r\n" +
            "    \"ssd_temp\":                  { \"amarillo\": 50,   \"rojo\": 70 },\r\n" +
            "\r\n" +
            "    \"nvme_temp\":                 { \"amarillo\": 50,   \"rojo\": 70 },\r\n" +
            "    \"nvme_uso_pct\":              { \"amarillo\": 50,   \"rojo\": 90 },\r\n" +
            "    \"nvme_errores_medio\":        { \"amarillo\": 0,    \"rojo\": 0 },\r\n" +
            "    \"nvme_min_temp_alerta\":      { \"amarillo\": 0,    \"rojo\": 60 },\r\n" +
            "\r\n" +
            "    \"gpu_temp_reposo\":           { \"amarillo\": 50,   \"rojo\": 60 },\r\n" +
            "    \"gpu_temp_carga\":            { \"amarillo\": 80,   \"rojo\": 88 },\r\n" +
            "    \"gpu_hotspot\":               { \"amarillo\": 95,   \"rojo\": 105 },\r\n" +
            "    \"gpu_hotspot_amd\":           { \"amarillo\": 100,  \"rojo\": 110 },\r\n" +
            "    \"gpu_mem_temp\":              { \"amarillo\": 90,   \"rojo\": 100 },\r\n" +
            "    \"gpu_delta_hotspot\":         { \"amarillo\": 15,   \"rojo\": 25 },\r\n" +
            "    \"gpu_uso_reposo\":            { \"amarillo\": 10,   \"rojo\": 30 },\r\n" +
            "    \"gpu_reinicios_driver\":      { \"amarillo\": 0,    \"rojo\": 2 },\r\n" +
            "    \"gpu_driver_meses\":          { \"amarillo\": 6,    \"rojo\": 12 },\r\n" +
            "\r\n" +
            "    \"volt_desviacion_pct\":       { \"amarillo\": 3,    \"rojo\": 5 },\r\n" +
            "    \"vbat\":                      { \"amarillo\": 2.9,  \"rojo\": 2.7, \"menor_es_peor\": true },\r\n" +
            "    \"vrm_temp\":                  { \"amarillo\": 80,   \"rojo\": 100 },\r\n" +
            "    \"chipset_temp\":              { \"amarillo\": 65,   \"rojo\": 80 },\r\n" +
            "    \"apagados_inesperados\":      { \"amarillo\": 0,    \"rojo\": 2 },\r\n" +
            "\r\n" +
            "    \"bateria_salud_pct\":         { \"amarillo\": 80,   \"rojo\": 60, \"menor_es_peor\": true },\r\n" +
            "    \"bateria_ciclos\":            { \"amarillo\": 300,  \"rojo\": 800 },\r\n" +
            "    \"bateria_temp\":              { \"amarillo\": 40,   \"rojo\": 45 },\r\n" +
            "\r\n" +
            "    \"confiabilidad\":             { \"amarillo\": 7,    \"rojo\": 5, \"menor_es_peor\": true },\r\n" +
            "    \"pantallazos_azules\":        { \"amarillo\": 0,    \"rojo\": 1 },\r\n" +
            "    \"errores_sistema\":           { \"amarillo\": 0,    \"rojo\": 5 },\r\n" +
            "    \"dispositivos_error\":        { \"amarillo\": 0,    \"rojo\": 0 },\r\n" +
            "    \"servicios_detenidos\":       { \"amarillo\": 0,    \"rojo\": 2 },\r\n" +
            "    \"dias_ultima_actualizacion\": { \"amarillo\": 30,   \"rojo\": 90 },\r\n" +
            "    \"dias_encendido\":            { \"amarillo\": 7,    \"rojo\": 30 },\r\n" +
            "    \"arranque_seg\":              { \"amarillo\": 30,   \"rojo\": 60 },\r\n" +
            "    \"programas_inicio\":          { \"amarillo\": 10,   \"rojo\": 20 },\r\n" +
            "    \"temporales_gb\":             { \"amarillo\": 2,    \"rojo\": 10 },\r\n" +
            "\r\n" +
            "    \"antivirus_firmas_dias\":     { \"amarillo\": 3,    \"rojo\": 7 },\r\n" +
            "    \"firewall_perfiles_apagados\": { \"amarillo\": 0,   \"rojo\": 2 },\r\n" +
            "\r\n" +
            "    \"red_enlace_mbps\":           { \"amarillo\": 1000, \"rojo\": 100, \"menor_es_peor\": true },\r\n" +
            "    \"wifi_dbm\":                  { \"amarillo\": -65,  \"rojo\": -75, \"menor_es_peor\": true },\r\n" +
            "    \"ping_router_cable_ms\":      { \"amarillo\": 5,    \"rojo\": 50 },\r\n" +
            "    \"ping_router_wifi_ms\":       { \"amarillo\": 20,   \"rojo\": 50 },\r\n" +
            "    \"ping_internet_ms\":          { \"amarillo\": 40,   \"rojo\": 100 },\r\n" +
            "    \"perdida_paquetes_pct\":      { \"amarillo\": 0,    \"rojo\": 1.9 },\r\n" +
            "    \"red_errores\":               { \"amarillo\": 0,    \"rojo\": 1000 },\r\n" +
            "    \"dns_ms\":                    { \"amarillo\": 50,   \"rojo\": 200 }\r\n" +
            "  }\r\n" +
            "}\r\n";

        public static Umbrales Cargar(string ruta)
        {
            var u = new Umbrales();
            // This parse sits outside the try block, so an error in the embedded or internal
            // defaults propagates to the caller instead of being logged.
            u.raizDefecto = Json.Parse(Incrustados.Texto("umbrales.json") ?? JsonInterno) as IDictionary<string, object>;
            u.raiz = u.raizDefecto;
            u.LeerMetricas(u.raizDefecto);
            try
            {
                if (File.Exists(ruta))
                {
                    // If the user file is valid JSON but not an object, the cast yields null. The
                    // defaults then stay in place and Origen is not changed.
                    var obj = Json.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as IDictionary<string, object>;
                    if (obj != null)
                    {
                        u.raiz = obj;
                        u.LeerMetricas(obj);
                        u.Origen = ruta;
                    }
                }
            }
            catch (Exception e)
            {
                // A parse exception leaves raiz pointing at the defaults, because it is only
                // reassigned after a successful parse.
                Log.Error("umbrales.json invalido, se usan los valores internos", e);
                u.Origen = "valores internos (umbrales.json tiene un error de formato)";
            }
            return u;
        }
        /// <summary>
        /// Builds one Umbral per key under "metricas" and overwrites any existing entry with the
        /// same key. A missing or non-object "metricas" leaves the table as it was.
        /// </summary>
        private void LeerMetricas(IDictionary<string, object> r)
        {
            var m = Json.Obj(r, "metricas");
            if (m == null) return;
            foreach (var kv in m)
            {
                if (kv.Key.StartsWith("_")) continue;
                var t = new Umbral();
                // A bound absent from JSON leaves the field untouched, and Evaluar and Rango then
                // treat a NaN bound as absent.
                double? a = Json.Num(kv.Value, "amarillo"), b = Json.Num(kv.Value, "rojo");
                if (a.HasValue) t.Amarillo = a.Value;
                if (b.HasValue) t.Rojo = b.Value;
                t.MenorEsPeor = Json.Bool(kv.Value, "menor_es_peor") ?? false;
                t.RojoSiAumenta = Json.Bool(kv.Value, "rojo_si_aumenta") ?? false;
                metricas[kv.Key] = t;
            }
        }
        /// <summary>
        /// A null key returns null without logging. An unknown key is logged each time it is asked
        /// for, so a typo in a caller shows up in the log.
        /// </summary>
        public Umbral Get(string clave)
        {
            Umbral u;
            if (clave != null && metricas.TryGetValue(clave, out u)) return u;
            if (clave != null) Log.Info("Umbral no definido: " + clave);
            return null;
        }
        /// <summary>
        /// Unknown keys give Info rather than an error. Normal metrics are inclusive on the good
        /// side: with ram_uso_pct 70/85, a value of 70 is Ok, 80 is Aviso and 86 is Critico. With
        /// equal bounds such as ram_errores 0/0, a value of 1 goes straight to Critico and never to
        /// Aviso.
        /// </summary>
        public Estado Evaluar(string clave, double v)
        {
            var u = Get(clave);
            if (u == null) return Estado.Info;
            if (!u.MenorEsPeor)
            {
                if (!double.IsNaN(u.Rojo) && v > u.Rojo) return Estado.Critico;
                if (!double.IsNaN(u.Amarillo) && v > u.Amarillo) return Estado.Aviso;
                return Estado.Ok;
            }
            // Inverted rule for menor_es_peor. With disco_libre_pct 20/10, a value of 25 is Ok, 15
            // or 10 is Aviso, and 9 is Critico. A NaN reading fails every comparison, so it comes
            // out as Ok in either branch.
            if (!double.IsNaN(u.Rojo) && v < u.Rojo) return Estado.Critico;
            if (!double.IsNaN(u.Amarillo) && v < u.Amarillo) return Estado.Aviso;
            return Estado.Ok;
        }
        /// <summary>
        /// Builds the human-readable range shown next to a value. Each bound that is present gets a
        /// coloured marker with its formatted number plus the unit. The parts are joined with " ·
        /// ", and an unknown key gives an empty string.
        /// </summary>
        public string Rango(string clave, string unidad)
        {
            var u = Get(clave);
            if (u == null) return "";
            string un = unidad ?? "";
            string a = double.IsNaN(u.Amarillo) ? null : F.N(u.Amarillo, 2) + un;
            string b = double.IsNaN(u.Rojo) ? null : F.N(u.Rojo, 2) + un;
            var p = new List<string>();
            if (!u.MenorEsPeor)
            {
                // With equal bounds there is no yellow band, so only the green and red parts are
                // emitted. This matches Evaluar, which can never return Aviso in that case.
                if (a != null && b != null && u.Amarillo == u.Rojo) { p.Add("🟢 ≤" + a); p.Add("🔴 >" + b); }
                else
                {
                    if (a != null) p.Add("🟢 ≤" + a);
                    // When only a yellow bound exists, yellow is shown as "above amarillo" with no
                    // upper limit, because Evaluar never reaches Critico without a red bound.
                    if (a != null && b != null) p.Add("🟡 ≤" + b); else if (a != null) p.Add("🟡 >" + a);
                    if (b != null) p.Add("🔴 >" + b);
                }
            }
            else
            {
                if (a != null) p.Add("🟢 ≥" + a);
                if (a != null && b != null) p.Add("🟡 ≥" + b);
                if (b != null) p.Add("🔴 <" + b);
            }
            // The "red if it rises" rule is not applied by Evaluar. It is only announced here, and
            // the comparison with the previous report happens elsewhere.
            if (u.RojoSiAumenta) p.Add("🔴 si aumenta");
            return string.Join(" · ", p.ToArray());
        }
        /// <summary>
        /// Three-level fallback: the user file, then the defaults, then the caller's value. A key
        /// that is missing or not numeric in the user file falls through.
        /// </summary>
        public double Num(string clave, double defecto) { double? v = Json.Num(raiz, clave); return v ?? (Json.Num(raizDefecto, clave) ?? defecto); }
        /// <summary>
        /// An empty string in the user file counts as missing, so it cannot blank out a default
        /// text.
        /// </summary>
        public string Texto(string clave, string defecto) { string v = Json.Str(raiz, clave); if (string.IsNullOrEmpty(v)) v = Json.Str(raizDefecto, clave); return string.IsNullOrEmpty(v) ? defecto : v; }
        public List<string> Lista(string clave)
        {
            var l = new List<string>();
            var arr = Json.Arr(raiz, clave);
            // An empty array in the user file also falls back to the defaults, so writing [] does
            // not clear a default list such as servicios_ignorar.
            if (arr.Length == 0) arr = Json.Arr(raizDefecto, clave);
            // Null elements are dropped, and numbers are converted with the invariant culture so a
            // value like 1.5 keeps its dot regardless of the machine's locale.
            foreach (var o in arr) if (o != null) l.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
            return l;
        }
        /// <summary>
        /// Reads the date at soporte_windows → grupo → build, for example ("hogar_pro", "22631").
        /// The lookup falls back to the defaults per build when the user file lacks it.
        /// </summary>
        public DateTime? FinSoporte(string grupo, string build)
        {
            string s = Json.Str(raiz, "soporte_windows", grupo, build);
            if (string.IsNullOrEmpty(s)) s = Json.Str(raizDefecto, "soporte_windows", grupo, build);
            DateTime f;
            // Only an exact yyyy-MM-dd string is accepted. A missing or malformed date returns
            // null rather than throwing.
            return (!string.IsNullOrEmpty(s) && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out f)) ? (DateTime?)f : null;
        }
    }

    // =======================================================================
    //  Modelo
    // =======================================================================
    public class Reporte
    {
        /// <summary>
        /// The shared thresholds used by every Medir, MedirTexto and NoDisp call to evaluate and
        /// describe a value.
        /// </summary>
        public readonly Umbrales U;
        public readonly List<Resultado> Resultados = new List<Resultado>();
        public readonly List<string> Notas = new List<string>();
        public readonly List<KeyValuePair<string, string>> Encabezado = new List<KeyValuePair<string, string>>();
        public readonly List<string> Anexos = new List<string>();
        /// <summary>
        /// Stamped on every result added after the last Seccion call. Results added before any call
        /// land under "General".
        /// </summary>
        private string categoria = "General";

        public Reporte(Umbrales u) { U = u; }

        public void Seccion(string nombre) { categoria = nombre; }

        /// <summary>
        /// Null value, range or detail become empty strings, so readers of Resultado never see null
        /// in those fields. The result is returned so callers can adjust it further.
        /// </summary>
        public Resultado Agregar(string metrica, string valor, Estado e, string rango, string detalle = "")
        {
            var r = new Resultado { Categoria = categoria, Metrica = metrica, Valor = valor ?? "", Estado = e, Rango = rango ?? "", Detalle = detalle ?? "" };
            Resultados.Add(r);
            return r;
        }

        // numerica: evalua contra el umbral
        public Resultado Medir(string metrica, string clave, double? v, string unidad, int decimales = 0, string detalle = "")
        {
            // A missing reading becomes a "No disponible" row. The detail text is used as the
            // reason, and the threshold range is still shown.
            if (!v.HasValue) return NoDisp(metrica, detalle, clave, unidad);
            // The state is judged on the raw value, not on the text formatted to the requested
            // decimals. The displayed number can therefore look like it sits on the other side of
            // a bound than the state suggests.
            return Agregar(metrica, F.N(v.Value, decimales) + unidad, U.Evaluar(clave, v.Value), U.Rango(clave, unidad), detalle);
        }
        // numerica evaluada contra el umbral, con el valor ya escrito como texto
        public Resultado MedirTexto(string metrica, string clave, double v, string textoValor, string unidadRango, string detalle)
        {
            // Used when the caller formats the value itself. The unit passed here affects only the
            // range text, not the value.
            return Agregar(metrica, textoValor, U.Evaluar(clave, v), U.Rango(clave, unidadRango), detalle);
        }
        // solo informativa
        public Resultado Info(string metrica, string valor, string detalle)
        {
            // Informative rows carry no range and never affect Peor.
            return Agregar(metrica, valor, Estado.Info, "", detalle);
        }
        public Resultado NoDisp(string metrica, string motivo, string clave = null, string unidad = null)
        {
            // A range is shown only when a threshold key is given, so callers can hint at what the
            // value would have been judged against.
            string rango = clave == null ? "" : U.Rango(clave, unidad);
            return Agregar(metrica, "No disponible", Estado.NoDisponible, rango, motivo);
        }
        public Resultado Bool(string metrica, bool ok, string textoOk, string textoMal, Estado siMal, string rango, string detalle)
        {
            // Success is always Ok, and the caller chooses how severe a failure is.
            return Agregar(metrica, ok ? textoOk : textoMal, ok ? Estado.Ok : siMal, rango, detalle);
        }
        /// <summary>
        /// Duplicate notes are dropped, and the first occurrence keeps its position.
        /// </summary>
        public void Nota(string texto) { if (!Notas.Contains(texto)) Notas.Add(texto); }
        /// <summary>
        /// Header entries keep insertion order and may repeat keys. A null value is stored as an
        /// empty string.
        /// </summary>
        public void Dato(string clave, string valor) { Encabezado.Add(new KeyValuePair<string, string>(clave, valor ?? "")); }

        /// <summary>
        /// Only Critico and Aviso rows are considered, so Info and NoDisponible never raise the
        /// overall state, and an empty report yields Ok.
        /// </summary>
        public Estado Peor()
        {
            Estado p = Estado.Ok;
            foreach (var r in Resultados)
                if ((r.Estado == Estado.Critico || r.Estado == Estado.Aviso) && r.Estado > p) p = r.Estado;
            return p;
        }
        /// <summary>
        /// Counts the rows with exactly the given state by a linear scan over all results.
        /// </summary>
        public int Contar(Estado e) { int n = 0; foreach (var r in Resultados) if (r.Estado == e) n++; return n; }
    }

    /// <summary>
    /// Every writer sets a colour, prints and then resets, so a failure between calls cannot leave
    /// later text in the wrong colour.
    /// </summary>
    public static class Consola
    {
        public static void Titulo(string t) { Console.ForegroundColor = ConsoleColor.Cyan; Console.WriteLine(t); Console.ResetColor(); }
        public static void Paso(string t) { Console.ForegroundColor = ConsoleColor.Gray; Console.WriteLine("  › " + t); Console.ResetColor(); }
        public static void Aviso(string t) { Console.ForegroundColor = ConsoleColor.Yellow; Console.WriteLine("  ! " + t); Console.ResetColor(); }
        public static void Linea(string t, ConsoleColor color) { Console.ForegroundColor = color; Console.WriteLine(t); Console.ResetColor(); }

        // barra de estado de la carga con la temperatura en vivo
        public static void Progreso(double transcurrido, int total, double? temp)
        {
            // Example: 15 of 60 seconds gives 7.5 cells, which Math.Round's default to-even
            // rounding turns into 8. The fill is capped at 30 once elapsed time passes the total.
            const int ancho = 30;
            int llenos = (int)Math.Min(ancho, Math.Round((transcurrido / total) * ancho));
            string barra = new string('#', llenos) + new string('.', ancho - llenos);
            string t = temp.HasValue ? " · CPU " + F.N(temp.Value, 0) + " °C" : "";
            try
            {
                // The leading carriage return redraws the same console line each tick. The
                // trailing spaces overwrite leftovers from a longer previous line, such as one
                // that showed a temperature. Write errors are swallowed so the load test is not
                // interrupted.
                Console.Write("\r    " + barra + " " + ((int)Math.Min(transcurrido, total)) + "/" + total + " s" + t + "      ");
            }
            catch { }
        }

        // Pregunta si/no; sin respuesta a tiempo o sin teclado disponible se usa la respuesta por defecto.
        public static bool Preguntar(string texto, bool defecto, int segundos)
        {
            // Polls the keyboard every 100 ms until the deadline. S or Y returns true, N returns
            // false, and Enter accepts the default. Any other key is ignored. When input is
            // redirected, KeyAvailable throws InvalidOperationException, which is caught so the
            // default is used.
            Console.WriteLine();
            Linea(texto, ConsoleColor.White);
            Console.Write("    [S/N] (se asume " + (defecto ? "S" : "N") + " en " + segundos + " s): ");
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            try
            {
                while (DateTime.Now < limite)
                {
                    if (Console.KeyAvailable)
                    {
                        ConsoleKeyInfo k = Console.ReadKey(true);
                        char c = char.ToUpperInvariant(k.KeyChar);
                        if (c == 'S' || c == 'Y') { Console.WriteLine("S"); return true; }
                        if (c == 'N') { Console.WriteLine("N"); return false; }
                        if (k.Key == ConsoleKey.Enter) break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (InvalidOperationException) { }
            // Echoes the chosen default so the console line shows the answer that was actually
            // taken.
            Console.WriteLine(defecto ? "S" : "N");
            return defecto;
        }
    }
}
