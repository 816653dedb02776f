/*
 * Builds a self-contained HTML page from the report held in a Contexto. The page has a summary
 * banner with counts per state, the header grid, lists of critical and warning results, notes, and
 * then one table per category. Clase and Etiqueta turn each Estado into the CSS class suffix and
 * the visible label used by the banner, pills and rows, and AgregarLista writes the two priority
 * lists. Styling lives in the embedded Css string, and a small inline script toggles the filter
 * and the theme, saving the theme choice in localStorage.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SaludPC
{
    /// <summary>
    /// Reporte HTML independiente (sin dependencias, abre en cualquier
    /// navegador): el mismo contenido que el TXT pero con colores, badges de
    /// estado y un interruptor para ocultar los datos sanos y dejar solo lo que
    /// importa. Disenado para que el cliente lo entienda leyendolo y lo envie a
    /// su provedor por correo.
    /// </summary>
    public static class ReporteHtml
    {
        /// <summary>
        /// Every color is a custom property: the dark palette is the default, data-tema=claro swaps
        /// it, and print forces the light palette and hides the buttons. The suffixes ok, av, cr,
        /// nd and in must match what Clase returns, and body.solo hides ok, in and nd rows plus
        /// cards marked limpia.
        /// </summary>
        private const string Css = @"
:root{--bg:#12151b;--card:#1b2029;--tx:#e6e9ef;--mut:#9aa3b2;--bd:#2c3340;--ok:#4cc486;--okb:#16301f;--av:#f0b44a;--avb:#33290f;--cr:#ff6b6b;--crb:#3a1818;--nd:#9aa3b2;--ndb:#252b36;--in:#7fb0ff;--inb:#1b2a44}
:root[data-tema=claro]{--bg:#f6f7f9;--card:#fff;--tx:#1d2330;--mut:#5d6677;--bd:#e3e6ec;--ok:#1f8a4c;--okb:#e5f5ec;--av:#a86a00;--avb:#fff3d6;--cr:#c62828;--crb:#fde7e7;--nd:#6b7280;--ndb:#eef0f3;--in:#2d5fa8;--inb:#e8f0fb}
*{box-sizing:border-box}
body{margin:0;background:var(--bg);color:var(--tx);font:15px/1.45 'Segoe UI',system-ui,-apple-system,sans-serif}
.wrap{max-width:1180px;margin:0 auto;padding:24px 16px 60px}
h1{font-size:26px;margin:0 0 4px}
h2{font-size:18px;margin:0}
.sub{color:var(--mut);margin:0 0 18px}
.banner{border-radius:14px;padding:18px 20px;margin:0 0 18px;display:flex;gap:18px;align-items:center;flex-wrap:wrap}
.banner.ok{background:var(--okb);color:var(--ok)}.banner.av{background:var(--avb);color:var(--av)}.banner.cr{background:var(--crb);color:var(--cr)}
.banner .big{font-size:22px;font-weight:700}
.chips{display:flex;gap:8px;flex-wrap:wrap;margin-left:auto}
.chip{background:var(--card);color:var(--tx);border:1px solid var(--bd);border-radius:999px;padding:4px 12px;font-weight:600;font-size:13px}
.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(230px,1fr));gap:8px 18px;background:var(--card);border:1px solid var(--bd);border-radius:12px;padding:14px 16px;margin-bottom:18px}
.grid div span{display:block;color:var(--mut);font-size:12px}
.card{background:var(--card);border:1px solid var(--bd);border-radius:12px;margin:0 0 16px;overflow:hidden}
.card>header{display:flex;align-items:center;gap:10px;padding:12px 16px;border-bottom:1px solid var(--bd)}
.card>header .cnt{margin-left:auto;font-size:13px;color:var(--mut)}
table{width:100%;border-collapse:collapse}
th,td{text-align:left;padding:8px 12px;border-bottom:1px solid var(--bd);vertical-align:top}
th{font-size:12px;color:var(--mut);font-weight:600;text-transform:uppercase;letter-spacing:.03em}
tr:last-child td{border-bottom:0}
td.m{font-weight:600;width:26%}td.v{width:16%;font-variant-numeric:tabular-nums}td.e{width:11%;white-space:nowrap}td.r{width:20%;font-size:13px;color:var(--mut)}td.d{font-size:13px;color:var(--mut)}
.pill{display:inline-flex;align-items:center;gap:6px;border-radius:999px;padding:2px 10px;font-size:12px;font-weight:700}
.pill:before{content:'';width:8px;height:8px;border-radius:50%;background:currentColor}
.pill.ok{background:var(--okb);color:var(--ok)}.pill.av{background:var(--avb);color:var(--av)}.pill.cr{background:var(--crb);color:var(--cr)}.pill.nd{background:var(--ndb);color:var(--nd)}.pill.in{background:var(--inb);color:var(--in)}
tr.cr td.m{color:var(--cr)}tr.av td.m{color:var(--av)}
.lista{background:var(--card);border:1px solid var(--bd);border-radius:12px;padding:12px 16px;margin-bottom:16px}
.lista h2{margin-bottom:8px}.lista li{margin:4px 0}.lista .cat{color:var(--mut);font-size:13px}
.tools{display:flex;gap:8px;margin:0 0 14px;flex-wrap:wrap}
button{font:inherit;font-size:13px;border:1px solid var(--bd);background:var(--card);color:var(--tx);border-radius:8px;padding:6px 12px;cursor:pointer}
button.act{border-color:var(--in);color:var(--in)}
body.solo tr.ok,body.solo tr.in,body.solo tr.nd{display:none}body.solo .card.limpia{display:none}
footer{color:var(--mut);font-size:12px;margin-top:24px}
@media (max-width:760px){td.r,th.r{display:none}td.m{width:auto}}
@media print{:root,:root[data-tema=claro]{--bg:#f6f7f9;--card:#fff;--tx:#1d2330;--mut:#5d6677;--bd:#e3e6ec;--ok:#1f8a4c;--okb:#e5f5ec;--av:#a86a00;--avb:#fff3d6;--cr:#c62828;--crb:#fde7e7;--nd:#6b7280;--ndb:#eef0f3;--in:#2d5fa8;--inb:#e8f0fb}body{background:#fff;color:#000}.tools{display:none}.card,.lista,.grid{break-inside:avoid;border-color:#ccc}}
";

        /// <summary>
        /// Any Estado outside the four named cases falls to "in", the informational style.
        /// </summary>
        private static string Clase(Estado e)
        {
            switch (e)
            {
                case Estado.Ok: return "ok";
                case Estado.Aviso: return "av";
                case Estado.Critico: return "cr";
                case Estado.NoDisponible: return "nd";
                default: return "in";
            }
        }

        /// <summary>
        /// Labels pair with Clase case by case; the default again covers every other Estado.
        /// </summary>
        private static string Etiqueta(Estado e)
        {
            switch (e)
            {
                case Estado.Ok: return "Sano";
                case Estado.Aviso: return "Vigilar";
                case Estado.Critico: return "Problema";
                case Estado.NoDisponible: return "No disponible";
                default: return "Info";
            }
        }

        /// <summary>
        /// Writes the page in document order into one StringBuilder; the counts and the worst state
        /// are read from the report before any markup is written.
        /// </summary>
        public static string Generar(Contexto c)
        {
            Reporte r = c.R;
            StringBuilder h = new StringBuilder();
            Estado peor = r.Peor();
            // These four counts feed the banner chips; results in any other state appear in no
            // chip.
            int nCr = r.Contar(Estado.Critico);
            int nAv = r.Contar(Estado.Aviso);
            int nOk = r.Contar(Estado.Ok);
            int nNd = r.Contar(Estado.NoDisponible);

            // The root starts with data-tema="oscuro"; the closing script may replace it with a
            // stored choice.
            h.Append("<!doctype html><html lang=\"es\" data-tema=\"oscuro\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            // The machine name and all result text go through F.Html before insertion; fixed
            // strings from this file are appended directly.
            h.Append("<title>Salud del equipo · ").Append(F.Html(Environment.MachineName)).Append("</title><style>").Append(Css).Append("</style></head><body><div class=\"wrap\">");

            h.Append("<h1>Salud del equipo: ").Append(F.Html(Environment.MachineName)).Append("</h1>");
            h.Append("<p class=\"sub\">Reporte generado el ").Append(F.Html(F.FechaHora(DateTime.Now))).Append(" con NovaHealtPC</p>");

            // The worst state picks the wording: Critico gives problems, Aviso gives points to
            // watch, and anything else gives all in order, even when the worst is NoDisponible.
            string resumen = peor == Estado.Critico ? "Hay problemas que atender" :
                             peor == Estado.Aviso ? "Todo funciona, con puntos para vigilar" : "Todo en orden";
            h.Append("<div class=\"banner ").Append(Clase(peor)).Append("\"><div class=\"big\">").Append(resumen).Append("</div><div class=\"chips\">");
            h.Append("<span class=\"chip\">🔴 ").Append(nCr).Append(" problemas</span>");
            h.Append("<span class=\"chip\">🟡 ").Append(nAv).Append(" para vigilar</span>");
            h.Append("<span class=\"chip\">🟢 ").Append(nOk).Append(" sanos</span>");
            h.Append("<span class=\"chip\">⚪ ").Append(nNd).Append(" no disponibles</span>");
            h.Append("</div></div>");

            h.Append("<div class=\"grid\">");
            // Header pairs print in the report's order, each key as a small caption above its
            // value.
            foreach (KeyValuePair<string, string> kv in r.Encabezado)
                h.Append("<div><span>").Append(F.Html(kv.Key)).Append("</span>").Append(F.Html(kv.Value)).Append("</div>");
            h.Append("</div>");

            // Lo que importa primero.
            AgregarLista(h, r, Estado.Critico, "🔴 Problemas");
            // Critical items come before warnings, and each list is left out entirely when it has
            // no entries.
            AgregarLista(h, r, Estado.Aviso, "🟡 Para vigilar");
            // The notes section appears only when there is at least one note.
            if (r.Notas.Count > 0)
            {
                h.Append("<div class=\"lista\"><h2>Notas sobre este reporte</h2><ul>");
                foreach (string n in r.Notas) h.Append("<li>").Append(F.Html(n)).Append("</li>");
                h.Append("</ul></div>");
            }

            h.Append("<div class=\"tools\"><button id=\"bTodo\" class=\"act\" onclick=\"filtro(false)\">Ver todo</button>");
            h.Append("<button id=\"bSolo\" onclick=\"filtro(true)\">Solo problemas y avisos</button>");
            h.Append("<button id=\"bTema\" onclick=\"tema()\">Tema claro</button>");
            h.Append("<button onclick=\"window.print()\">Imprimir o guardar PDF</button></div>");

            // Un bloque por categoria, en orden de aparicion.
            List<string> cats = new List<string>();
            // Categories keep first-appearance order: results in CPU, Inventario and GPU give CPU,
            // GPU, Inventario after the move below.
            foreach (Resultado x in r.Resultados)
                if (!cats.Contains(x.Categoria)) cats.Add(x.Categoria);
            // Remove returns false when there is no Inventario category, and then nothing is
            // appended.
            if (cats.Remove("Inventario")) cats.Add("Inventario"); // datos al final

            foreach (string cat in cats)
            {
                List<Resultado> muestra = new List<Resultado>();
                // peorCat starts at Ok, and only Critico or Aviso can raise it, by comparing enum
                // values. A category holding only NoDisponible rows still shows the "Sano" pill.
                Estado peorCat = Estado.Ok;
                int pc = 0, pv = 0;
                foreach (Resultado x in r.Resultados)
                {
                    if (x.Categoria != cat) continue;
                    muestra.Add(x);
                    if (x.Estado == Estado.Critico) pc++;
                    if (x.Estado == Estado.Aviso) pv++;
                    if ((x.Estado == Estado.Critico || x.Estado == Estado.Aviso) && x.Estado > peorCat)
                        peorCat = x.Estado;
                }
                bool inv = cat == "Inventario";
                // A card with no critical or warning rows gets "limpia", so the filter hides the
                // whole card instead of leaving an empty table.
                h.Append("<section class=\"card").Append(pc + pv == 0 ? " limpia" : "").Append("\"><header>");
                if (!inv) h.Append("<span class=\"pill ").Append(Clase(peorCat)).Append("\">").Append(Etiqueta(peorCat)).Append("</span>");
                h.Append("<h2>").Append(F.Html(cat)).Append("</h2><span class=\"cnt\">");
                // For example, 2 critical and 1 warning among 7 rows read "2 problema(s) · 1 para
                // vigilar · 7 mediciones"; inventory shows only the row count and "datos".
                if (!inv)
                {
                    h.Append(pc > 0 ? pc + " problema(s) · " : "");
                    h.Append(pv > 0 ? pv + " para vigilar · " : "");
                }
                h.Append(muestra.Count).Append(inv ? " datos" : " mediciones").Append("</span></header><table>");
                // Inventory tables drop the state and range columns, while the rest have five
                // columns; the range column's "r" class hides it on narrow screens.
                if (inv) h.Append("<tr><th>Dato</th><th>Valor</th><th>Detalle</th></tr>");
                else h.Append("<tr><th>Métrica</th><th>Valor</th><th>Estado</th><th class=\"r\">Rango sano</th><th>Detalle</th></tr>");
                foreach (Resultado x in muestra)
                {
                    // The row class follows its state, which both the filter rules and the metric
                    // color rules read.
                    h.Append("<tr class=\"").Append(Clase(x.Estado)).Append("\">");
                    h.Append("<td class=\"m\">").Append(F.Html(x.Metrica)).Append("</td>");
                    h.Append("<td class=\"v\">").Append(F.Html(x.Valor)).Append("</td>");
                    if (!inv)
                    {
                        h.Append("<td class=\"e\"><span class=\"pill ").Append(Clase(x.Estado)).Append("\">").Append(Etiqueta(x.Estado)).Append("</span></td>");
                        h.Append("<td class=\"r\">").Append(F.Html(x.Rango)).Append("</td>");
                    }
                    h.Append("<td class=\"d\">").Append(F.Html(x.Detalle)).Append("</td></tr>");
                }
                h.Append("</table></section>");
            }

            h.Append("<footer>");
            // The footer names the threshold source, the log file name built from c.NombreBase,
            // and each annex in order.
            h.Append("Umbrales: ").Append(F.Html(r.U.Origen)).Append(". ");
            h.Append("Los sensores de placa madre tienen margen de error: confirma un voltaje en rojo con un multímetro antes de cambiar piezas. ");
            h.Append("Registro técnico de esta ejecución: ").Append(F.Html(c.NombreBase + "_log.txt")).Append(".");
            for (int i = 0; i < r.Anexos.Count; i++) h.Append(" Anexo: ").Append(F.Html(r.Anexos[i])).Append(".");
            h.Append("</footer></div>");

            h.Append("<script>");
            // filtro sets or clears body.solo and moves the highlight between the two filter
            // buttons.
            h.Append("function filtro(s){document.body.classList.toggle('solo',s);document.getElementById('bSolo').classList.toggle('act',s);document.getElementById('bTodo').classList.toggle('act',!s);}");
            // ponerTema sets the root attribute and, if the theme button exists, relabels it to
            // offer the opposite theme.
            h.Append("function ponerTema(t){document.documentElement.setAttribute('data-tema',t);var b=document.getElementById('bTema');if(b)b.textContent=t=='claro'?'Tema oscuro':'Tema claro';}");
            // Storage calls sit in try/catch, so a browser that refuses localStorage still
            // switches the theme for the open page.
            h.Append("function tema(){var t=document.documentElement.getAttribute('data-tema')=='claro'?'oscuro':'claro';ponerTema(t);try{localStorage.setItem('novahealtpc_tema',t);}catch(e){}}");
            // Runs at load, after the buttons exist, restoring a previously saved theme.
            h.Append("try{var g=localStorage.getItem('novahealtpc_tema');if(g)ponerTema(g);}catch(e){}");
            h.Append("</script>");
            h.Append("</body></html>");
            return h.ToString();
        }

        /// <summary>
        /// Selects results whose state is exactly e, in report order. titulo is written as is,
        /// while metric, value, detail and category go through F.Html.
        /// </summary>
        private static void AgregarLista(StringBuilder h, Reporte r, Estado e, string titulo)
        {
            List<Resultado> sel = new List<Resultado>();
            foreach (Resultado x in r.Resultados) if (x.Estado == e) sel.Add(x);
            if (sel.Count == 0) return;
            h.Append("<div class=\"lista\"><h2>").Append(titulo).Append("</h2><ul>");
            foreach (Resultado x in sel)
            {
                h.Append("<li><b>").Append(F.Html(x.Metrica)).Append(":</b> ").Append(F.Html(x.Valor));
                // The dash and detail are added only for a non-empty Detalle.
                if (x.Detalle.Length > 0) h.Append(" — ").Append(F.Html(x.Detalle));
                h.Append(" <span class=\"cat\">(").Append(F.Html(x.Categoria)).Append(")</span></li>");
            }
            h.Append("</ul></div>");
        }
    }
}
