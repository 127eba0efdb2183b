/*
 * Builds a methyl bromide fumigation report as PDF bytes from one JSON element. Fpdf keeps a
 * millimetre cursor (x, y) and the last cell height for the current page. Cell draws text at the
 * cursor and moves it right, and Ln returns to the left margin and moves down; AddPage must come
 * before any text is drawn. PdfInforme reads values through accessors that yield empty strings or
 * zero, lays them out as rows of percentage-width cells, and starts new pages itself through
 * Cabecera, by row counters or by vertical position. Generar writes the sections in order and
 * returns the saved document.
 */
using System.Globalization;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

/// <summary>
/// Pequeño reemplazo de FPDF (librería PHP) usado por el
/// informe: mismo modelo (AddPage / SetFont / Cell / Ln / Output) pero sobre
/// PdfSharp. Las unidades son milímetros, igual que en FPDF.
/// </summary>
internal sealed class Fpdf : IDisposable
{
    /// <summary>
    /// Multiplying millimetres by K gives points (about 2.835 per mm), and dividing points by K
    /// gives millimetres; every coordinate is converted at draw time.
    /// </summary>
    private const double K = 72.0 / 25.4; // puntos PDF por milímetro
    /// <summary>
    /// Left margin in mm, where AddPage and Ln put x back.
    /// </summary>
    private const double LMargin = 20;
    /// <summary>
    /// Top margin in mm, the y of the first row on each page.
    /// </summary>
    private const double TMargin = 10;
    private readonly PdfDocument doc = new PdfDocument();
    /// <summary>
    /// Graphics for the current page; null until AddPage and again after Save, so Cell with
    /// non-empty text needs a page first.
    /// </summary>
    private XGraphics? g;
    /// <summary>
    /// Cursor position in mm from the page's top-left corner, and the height of the last Cell,
    /// which Ln uses when called without an argument.
    /// </summary>
    private double x, y, lasth;
    private bool bold, underline;
    /// <summary>
    /// Font size in points, not millimetres; Cell converts it with K where it needs mm.
    /// </summary>
    private double size = 10;

    /// <summary>
    /// Font settings are global in PdfSharp, so the static constructor sets them once, before any
    /// Fpdf is created.
    /// </summary>
    static Fpdf()
    {
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
    }

    /// <summary>
    /// Equals the number of pages added so far, so when read after AddPage it is the current page's
    /// number.
    /// </summary>
    public int PageNo => doc.PageCount;

    public void AddPage()
    {
        // The previous page's graphics are released before a new page is created.
        g?.Dispose();
        var page = doc.AddPage();
        // Letter size, 215.9 by 279.4 mm; nothing breaks pages automatically, so callers check Y
        // or count rows themselves.
        page.Width = XUnit.FromMillimeter(215.9);  // Letter
        page.Height = XUnit.FromMillimeter(279.4);
        g = XGraphics.FromPdfPage(page);
        x = LMargin;
        y = TMargin;
    }

    public double Y => y;

    public void SetFont(string style, double sz)
    {
        // Only B and U are read from the style, in either case; other letters are ignored, so ""
        // resets to regular without underline.
        bold = style.Contains('B', StringComparison.OrdinalIgnoreCase);
        underline = style.Contains('U', StringComparison.OrdinalIgnoreCase);
        size = sz;
    }

    /// <summary>
    /// A new XFont is built on each read from the current size and bold flag; underline is not part
    /// of the font but a rectangle drawn by Cell.
    /// </summary>
    private XFont Font => new("Times New Roman", size,
        bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

    /// <summary>w,h en mm; align: L (izq, con 1mm de margen), R, C.</summary>
    public void Cell(double w, double h, string txt, string align = "L")
    {
        txt ??= "";
        var font = Font;
        // Text width in mm, measured in points and divided by K; empty text skips measuring and so
        // never touches g.
        double tw = txt.Length == 0 ? 0 : g!.MeasureString(txt, font).Width / K;
        // Offset of the text inside the cell: R leaves 1 mm on the right, C splits the spare
        // width, anything else starts 1 mm in. With w 31 and tw 20, R gives 10 and C gives 5.5.
        double dx = align switch
        {
            "R" => w - 1 - tw,
            "C" => (w - tw) / 2,
            _ => 1,
        };
        double tx = x + dx;
        // Baseline in mm is the cell's vertical middle plus 0.3 of the font size in mm. For size
        // 10 and h 5, size/K is about 3.53 mm, so the baseline sits about 3.56 mm below y.
        double baseline = y + 0.5 * h + 0.3 * (size / K);
        if (txt.Length > 0)
        {
            g!.DrawString(txt, font, XBrushes.Black,
                new XPoint(tx * K, baseline * K), XStringFormats.BaseLineLeft);
            // The underline is a filled rectangle 0.1·size points below the baseline and 0.05·size
            // points thick, as wide as the text, so a string of spaces renders as a plain rule.
            if (underline)
                g.DrawRectangle(XBrushes.Black, tx * K, baseline * K + 0.1 * size, tw * K, 0.05 * size);
        }
        // The cursor advances by w even for empty text or zero width, so blank cells still take up
        // room.
        lasth = h;
        x += w;
    }

    public void Ln(double? h = null)
    {
        // With h null the row height is the last Cell's, so a row of cells of one height moves
        // down by exactly that height.
        x = LMargin;
        y += h ?? lasth;
    }

    public byte[] Save()
    {
        // Graphics are disposed and cleared before saving so the page content is complete and
        // Dispose does not release them again.
        g?.Dispose();
        g = null;
        using var ms = new MemoryStream();
        // The false flag keeps the memory stream open so ToArray can read it afterwards.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    public void Dispose() { g?.Dispose(); doc.Dispose(); }
}

/// <summary>
/// El informe de fumigación con bromuro de metilo.
/// </summary>
internal static class PdfInforme
{
    /// <summary>
    /// Usable row width in mm; with the 20 mm left margin rows end at 206 mm. Column widths passed
    /// to N are percentages of it.
    /// </summary>
    private const double Ancho = 186;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ------------------------------------------------------------------
    #region Acceso a datos

    private static JsonElement P(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) ? v : default;

    /// <summary>
    /// Strings come back as they are, numbers as their raw JSON text, and anything else, including
    /// a missing property, as an empty string.
    /// </summary>
    private static string Str(JsonElement e, string n)
    {
        var v = P(e, n);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.ToString(),
            _ => "",
        };
    }

    /// <summary>
    /// Anything that is not a JSON number, such as a numeric string or null, reads as 0.
    /// </summary>
    private static decimal Num(JsonElement e, string n)
    {
        var v = P(e, n);
        return v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
    }

    /// <summary>Número con hasta un decimal y separador “.”.</summary>
    private static string Gr(decimal v) => v.ToString("0.#", Inv);
    /// <summary>
    /// Always one decimal: 12 becomes "12.0", whereas Gr gives "12".
    /// </summary>
    private static string F1(decimal v) => v.ToString("0.0", Inv);

    #endregion
    #region Helpers de dibujo

    /// <summary>Cada dato alineado a la izquierda salvo indicación (L|R|C).</summary>
    private static void N(Fpdf p, string[] datos, double[]? anchos, string[]? bold, double h, double fs, string[]? aligns = null)
    {
        // Each datum becomes one Cell of height h; the closing Ln moves down by h because every
        // cell in the row used that height.
        for (int i = 0; i < datos.Length; i++)
        {
            // A null style array, or a position past its end, falls back to regular text.
            p.SetFont(bold != null && i < bold.Length ? bold[i] : "", fs);
            // Without widths, columns share Ancho equally (six columns get 31 mm each); with
            // widths each is a percentage of Ancho, so 8 gives 14.88 mm, and a column with no
            // width entry gets 0 mm.
            double a = anchos == null ? Ancho / datos.Length
                : i < anchos.Length ? Ancho * anchos[i] / 100 : 0;
            p.Cell(a, h, datos[i], aligns != null && i < aligns.Length ? aligns[i] : "L");
        }
        p.Ln();
    }

    /// <summary>
    /// Row helpers fix height and size: FilaUniforme is 5 mm at size 10 with equal widths and one
    /// style, FilaDatos 4 mm at size 10, FilaChica 3 mm at size 6 for the dense temperature table.
    /// </summary>
    private static void FilaUniforme(Fpdf p, string[] d, string b) =>
        N(p, d, null, Enumerable.Repeat(b, d.Length).ToArray(), 5, 10);
    private static void FilaDatos(Fpdf p, string[] d, double[]? a, string[]? b) => N(p, d, a, b, 4, 10);
    private static void FilaChica(Fpdf p, string[] d, double[] a, string b) =>
        N(p, d, a, Enumerable.Repeat(b, d.Length).ToArray(), 3, 6);

    /// <summary>
    /// Centred, bold and underlined across the full width; given only spaces it draws a bare
    /// underline, which the report uses as a signature or writing line.
    /// </summary>
    private static void Titulo1(Fpdf p, string t) { p.SetFont("BU", 10); p.Cell(Ancho, 5, t, "C"); p.Ln(); }
    /// <summary>
    /// A blank vertical gap of 5 mm.
    /// </summary>
    private static void Linea(Fpdf p) => p.Ln(5);

    /// <summary>Patrón “bb U” → lista de estilos por celda.</summary>
    private static string[] B(string pattern) =>
        pattern.Select(c => c == 'B' ? "B" : c == 'U' ? "BU" : c == 'b' ? "B" : "").ToArray();

    #endregion
    #region Cabecera (se repite al inicio de cada sección del informe)

    /// <summary>
    /// Each section page starts here with a fresh page, so the page number in the first row rises
    /// with each call. Header rows use equal widths, with the last column of each right-aligned.
    /// </summary>
    private static void Cabecera(Fpdf p, JsonElement m, string titulo)
    {
        p.AddPage();
        p.SetFont("", 10);
        N(p, new[] { "Valle Norte", "", "", "", "", "  Página N° " + p.PageNo },
            null, null, 5, 10, new[] { "L", "L", "L", "L", "L", "R" });
        N(p, new[] { "Id Proceso :N°" + Str(m, "folio"), "", "", Str(m, "titulo1").Trim() },
            null, null, 5, 10, new[] { "L", "L", "L", "R" });
        N(p, new[] { "", "", "", Str(m, "titulo2").Trim() }, null, null, 5, 10, new[] { "L", "L", "L", "R" });
        Titulo1(p, "INFORME DE FUMIGACIÓN CON BROMURO DE METILO");
        Titulo1(p, Str(m, "tipoNombre"));
        Linea(p);
        // The section title goes bold in a single full-width cell.
        N(p, new[] { titulo }, null, new[] { "B" }, 5, 10);
        Linea(p);
        FilaUniforme(p, new[] { "Proceso:", "Sector:", "F/H Inicio", "F/H Informe" }, "B");
        FilaUniforme(p, new[] { Str(m, "tipoNombre"), Str(m, "camaraNombre"), Str(m, "inicio"), Str(m, "final") }, "");
        FilaUniforme(p, new[] { "Solicitud:" }, "B");
        Linea(p);
    }

    #endregion
    #region Generación

    public static byte[] Generar(JsonElement m)
    {
        // Reads "peso" from element i of an array of objects, or 0 when the array, the element or
        // the number is missing.
        decimal PesoDec(JsonElement arr, int i)
        {
            var u = arr.ValueKind == JsonValueKind.Array && i < arr.GetArrayLength()
                ? arr[i] : default;
            return u.ValueKind != JsonValueKind.Object ? 0m : Num(u, "peso");
        }

        // The injected amount is initial minus final scale weight, rounded to one decimal away
        // from zero as the report's totals are, e.g. 125.4 − 98.15 → 27.3.
        string Inyectado(int i, JsonElement iny) =>
            Gr(Math.Round(PesoDec(P(iny, "inyecciones"), i) - PesoDec(P(iny, "recuperaciones"), i), 1, MidpointRounding.AwayFromZero));

        // Null for anything but a JSON string, so callers can substitute "--".
        string? Texto(string n, JsonElement iny)
        {
            var v = P(iny, n);
            return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        // Same lookup as PesoDec but formatted with one decimal; a missing entry prints "0" rather
        // than "0.0".
        string Peso(JsonElement arr, int pl)
        {
            var u = arr.ValueKind == JsonValueKind.Array && pl < arr.GetArrayLength()
                ? arr[pl] : default;
            return u.ValueKind != JsonValueKind.Object ? "0" : F1(Num(u, "peso"));
        }

        // The finally block disposes the document even when a missing or wrong-typed array throws
        // during layout.
        var p = new Fpdf();
        try
        {
            Cabecera(p, m, "1.- RECORD DE FRUTAS POR PALLET");

            // Concentraciones inicial y final
            foreach (var (etiqueta, clave) in new[] { ("Con.ini:", "rangoInicial"), ("Con.fin:", "rangoDosis") })
            {
                // A missing concentration object prints a two-column row with "--" instead of the
                // eight-column detail.
                var c = P(m, clave);
                if (c.ValueKind != JsonValueKind.Object)
                    FilaDatos(p, new[] { etiqueta, "--" }, new[] { 8d, 15 }, B(""));
                else
                    FilaDatos(p, new[] { etiqueta, Gr(Num(c, "pct")) + "  (gr/m3)", "T.Min:", F1(Num(c, "temp")) + "(°C)", "F/H:", Str(c, "fecha"), "Cant inyec:", Gr(Num(c, "peso")) + "(Kg)" },
                        new[] { 8d, 15, 7, 15, 6, 21, 13, 15 }, new[] { "", "", "", "", "", "", "B", "" });
            }
            Linea(p);

            var iny = P(m, "pesos");
            // Percent widths for the three label/value pairs of each stage row, 98 % of Ancho in
            // total.
            double[] parW = { 18, 15, 17, 15, 12, 21 };
            // Each stage holds its heading, the array indices for scales 1 and 2, the text keys
            // for start and end time, and the key of its total; injection reads entries 0 and 1 of
            // inyecciones and recuperaciones, re-injection entries 2 and 3.
            var stages = new[]
            {
                ("INYECCIÓN", 0, 1, "inyeccion1", "reinyeccion1", "entradoCilindro"),
                ("Re-INYECCIÓN", 2, 3, "inyeccion2", "reinyeccion2", "entradoRecuperacion"),
            };
            foreach (var (nombre, a, b, ki, kf, kt) in stages)
            {
                FilaUniforme(p, new[] { nombre }, "BU");
                FilaDatos(p, new[] { "Peso Ini Bal. 1", Peso(P(iny, "inyecciones"), a) + " (Kg)",
                    "Peso ini Bal.2", Peso(P(iny, "inyecciones"), b) + " (Kg)", "Inicio Iny.", Texto(ki, iny) ?? "--" },
                    parW, B(""));
                FilaDatos(p, new[] { "Peso Fin Bal. 1", Peso(P(iny, "recuperaciones"), a) + " (Kg)",
                    "Peso Fin Bal.2", Peso(P(iny, "recuperaciones"), b) + " (Kg)", "Fin Iny.", Texto(kf, iny) ?? "--" },
                    parW, B(""));
                // Per-scale amounts are computed from the weights, while the stage total is read
                // from the JSON, not summed.
                FilaDatos(p, new[] { "Inyec Bal. 1", Inyectado(a, iny) + " (Kg)", "Inyec bal.2", Inyectado(b, iny) + " (Kg)",
                    "Total Iny:", Gr(Num(iny, kt)) + " (Kg)" }, parW, new[] { "", "", "", "", "B", "" });
                Linea(p);
            }

            // All three totals come straight from the JSON, not from adding the stage amounts
            // above.
            FilaUniforme(p, new[] { "TOTAL INYECTADO" }, "BU");
            FilaDatos(p, new[] { "Inyeccion:", Gr(Num(iny, "entradoCilindro")) + " (kg)", "Reinyección:",
                Gr(Num(iny, "entradoRecuperacion")) + " (Kg)", "Total:", Gr(Num(iny, "entradoTotal")) + " (Kg)" },
                new[] { 15d, 10, 15, 10, 15, 10 }, new[] { "B", "", "B", "", "B", "" });
            Linea(p);

            // Temperaturas iniciales
            FilaUniforme(p, new[] { "TEMPERATURAS INICIALES" }, "BU");
            // The row is one leading label followed by label/value pairs, matching the 13 widths
            // and styles given below.
            var tp = new List<string> { "Ingresadas por insp:" };
            var labTemp = new[] { "Amb:", "Ppa 1:", "Ppa 2:", "Ppa 3:", "Ppa 4:", "Ppa 5:" };
            int li = 0;
            // At most six readings have labels; a seventh would overrun labTemp and throw. A
            // missing "referenciales" throws on EnumerateArray as well.
            foreach (var t in P(m, "referenciales").EnumerateArray())
            {
                tp.Add(labTemp[li++]);
                var v = P(t, "valor");
                // Readings are tenths of a degree: 215 prints "21.5(°C)"; a non-numeric value
                // prints "NR".
                tp.Add(v.ValueKind == JsonValueKind.Number ? F1(v.GetDecimal() / 10) + "(°C)" : "NR");
            }
            FilaDatos(p, tp.ToArray(), new[] { 18d, 6, 7, 6, 7, 6, 7, 6, 7, 6, 7, 6, 7 },
                new[] { "B", "B", "", "B", "", "B", "", "B", "", "B", "", "B", "" });
            Linea(p);

            var dat = P(m, "datos");
            FilaUniforme(p, new[] { "DETALLE DE PRODUCTOS" }, "BU");
            double[] parP = { 14, 10, 10, 24, 21, 21 };
            FilaDatos(p, new[] { "Producto", "#Pallets", "#Cajas", "Procedencia", "Origen", "Destino" }, parP, B(""));
            Linea(p);
            decimal ptot = 0, ctot = 0;
            // At most one product row is shown, and only when producto is not blank; otherwise
            // both totals stay at 0.
            if (Str(dat, "producto").Trim() != "")
            {
                var pl = Num(dat, "pallets");
                var cj = Num(dat, "cajas");
                ptot = pl;
                ctot = cj;
                FilaDatos(p, new[] { Str(dat, "producto"), Gr(pl), Gr(cj), Str(dat, "procedencia"),
                    Str(dat, "origen"), Str(dat, "destino") }, parP, B(""));
            }
            FilaDatos(p, new[] { "TOTALES:", Gr(ptot), Gr(ctot), "", "", "" }, parP,
                new[] { "B", "", "", "", "", "" });
            Linea(p);

            FilaUniforme(p, new[] { "CERTIFICADOS" }, "BU");
            double[] parC = { 25, 15, 5, 15 };
            FilaDatos(p, new[] { "Cert. correlativo #:", Str(dat, "certificado1_ini"), "al", Str(dat, "certificado1_fin") },
                parC, B(""));
            // The second certificate range appears only when its start is not blank, and its
            // values are trimmed, unlike the first row's.
            if (Str(dat, "certificado2_ini").Trim() != "")
                FilaDatos(p, new[] { "Cert. correlativo #:", Str(dat, "certificado2_ini").Trim(), "al",
                    Str(dat, "certificado2_fin").Trim() }, parC, B(""));
            Linea(p);
            FilaDatos(p, new[] { "INSPECTOR:", Str(dat, "inspector"), "OPERADOR :", Str(dat, "operador") },
                new[] { 15d, 25, 15, 25 }, new[] { "B", "", "B", "" });
            Linea(p);

            FilaUniforme(p, new[] { "OBSERVACIONES" }, "BU");
            // Two underlined blank lines of spaces for observations.
            Titulo1(p, new string(' ', 91));
            Titulo1(p, new string(' ', 91));

            // ----- Página(s): detalle de temperaturas
            double[] par = { 8, 8, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 3, 3, 3 };
            // Column labels for the temperature table; hdr2 puts the (°C) unit under the 17
            // columns P1 to A2 and leaves date, time and the three state columns blank.
            var hdr = new[] { "Fecha", "Hora", "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10", "P11", "P12", "P13", "P14", "P15", "A1", "A2", "Iny.", "Vent.", "Dum." };
            var hdr2 = new[] { "", "" }.Concat(Enumerable.Repeat("(°C)", 17)).Concat(new[] { "", "", "" }).ToArray();
            // Starting above 35 forces a new page with headings on the first event. After each
            // break the counter resets to 0 and counts up to 35 before the next, so each page
            // holds 36 rows. With no events no section-2 page is started.
            int cont = 300;
            foreach (var lec in P(m, "eventos").EnumerateArray())
            {
                if (++cont > 35)
                {
                    Cabecera(p, m, "2.- TEMPERATURAS Y EVENTOS");
                    Linea(p);
                    FilaChica(p, hdr, par, "B");
                    FilaChica(p, hdr2, par, "");
                    cont = 0;
                }
                var f = new List<string> { Str(lec, "fecha"), Str(lec, "hora") };
                foreach (var t in P(lec, "analogo").EnumerateArray())
                {
                    int v = t.GetInt32();
                    // Values are tenths of a degree, so 183 prints "18.3"; 555 prints "---" and
                    // -555 prints "NC". GetInt32 throws on non-integer values.
                    f.Add(v == 555 ? "---" : v == -555 ? "NC" : F1(v / 10m));
                }
                f.Add(Str(lec, "valvula"));
                f.Add(Str(lec, "ventilador"));
                f.Add(Str(lec, "dumper"));
                FilaChica(p, f.ToArray(), par, "");
            }
            Linea(p);
            FilaDatos(p, new[] { "Temperatura mínima del Proceso :", Str(m, "eventosResumen") },
                new[] { 40d, 60 }, new[] { "B", "" });
            Linea(p);

            // ----- Registro de concentraciones
            int nConc = P(m, "codigos").GetArrayLength();
            // Section 3 continues on the current page without Cabecera; the length of codigos
            // picks the layout, and GetArrayLength throws if codigos is not an array.
            FilaUniforme(p, new[] { "3.- REGISTRO DE CONCENTRACIONES" }, "B");
            Linea(p);
            string[] hc; double[] cw;
            // Three codes give 7 columns, four give 8, and any other count gives 10, each with its
            // own percentage widths.
            if (nConc == 3)
            {
                hc = new[] { "Fecha", "Hora", "Pta.", "Med.", "Fdo.", "Reg.", "Equ." };
                cw = new[] { 15d, 15, 14, 14, 14, 14, 14 };
            }
            else if (nConc == 4)
            {
                hc = new[] { "Fecha", "Hora", "Pta.", "Med.", "Fdo.", "Int.Pta.", "Reg.", "Equ." };
                cw = new[] { 15d, 15, 11, 11, 11, 11, 11, 11 };
            }
            else
            {
                hc = new[] { "Fecha", "Hora", "Pta.", "Med.", "Fdo.", "Int.Pta.", "Int.Fdo.", "Extra", "Reg.", "Equ." };
                cw = new[] { 10d, 9, 9, 9, 9, 9, 9, 9, 10, 10 };
            }
            FilaDatos(p, hc, cw, Enumerable.Repeat("B", hc.Length).ToArray());
            // Value columns exclude date, time, analyst and equipment, leaving 3, 4 or 6.
            int nVal = hc.Length - 4;
            foreach (var c in P(m, "mediciones").EnumerateArray())
            {
                // A new page starts once the cursor passes 255 mm of the 279.4 mm page; the
                // continuation page repeats Cabecera but not the column heading row.
                if (p.Y > 255)
                {
                    Cabecera(p, m, "3.- REGISTRO DE CONCENTRACIONES (cont.)");
                    Linea(p);
                }
                var f = new List<string> { Str(c, "fecha"), Str(c, "hora") };
                var vals = P(c, "valores").EnumerateArray().Select(v => v.GetInt32()).ToList();
                for (int vi = 0; vi < nVal; vi++)
                    f.Add(vi < vals.Count ? (vals[vi] == -555 ? "---" : vals[vi].ToString(Inv)) : "");
                f.Add(Str(c, "analist"));
                f.Add(Str(c, "equipo"));
                FilaDatos(p, f.ToArray(), cw, B(""));
            }
            Linea(p);
            Linea(p);
            Linea(p);
            // After three gaps, an underlined blank line sits above the supervisor's signature
            // label.
            Titulo1(p, new string(' ', 76));
            Titulo1(p, "FIRMA SUPERVISOR");

            // ----- Alarmas
            double[] parA = { 15, 15, 70 };
            // Same counter scheme as the temperature table: headings on the first alarm and a new
            // page after 36 rows; no alarms means no section-4 page.
            cont = 300;
            foreach (var al in P(m, "log").EnumerateArray())
            {
                if (++cont > 35)
                {
                    Cabecera(p, m, "4.- ALARMAS EMITIDAS DURANTE EL PROCESO");
                    Linea(p);
                    FilaDatos(p, new[] { "Fecha", "Hora", "Mensaje" }, parA, B("BBB"));
                    cont = 0;
                }
                // The tipo field fills the Mensaje column.
                FilaDatos(p, new[] { Str(al, "fecha"), Str(al, "hora"), Str(al, "tipo") }, parA, B(""));
            }
            Linea(p);
            Linea(p);
            Linea(p);
            Linea(p);
            Titulo1(p, new string(' ', 69));
            Titulo1(p, "FIRMA INSPECTOR");
            // Two underlined blank fields in the outer columns of three equal 62 mm columns, with
            // their labels on the next row.
            FilaUniforme(p, new[] { new string(' ', 69), "", new string(' ', 69) }, "U");
            FilaUniforme(p, new[] { "         TIMBRE VALIDACION                           ", "",
                "       FIRMA Y TIMBRE SUPERVISOR                          " }, "");

            // Save finishes the last page's drawing before the bytes are taken; Dispose in the
            // finally block then releases the document.
            return p.Save();
        }
        finally
        {
            p.Dispose();
        }
    }

    #endregion
}
