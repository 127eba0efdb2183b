/*
 * Builds the report for one fumigation as a tree of anonymous objects meant to be serialized to
 * JSON. Construir reads the fumigation, plant, chamber, fumigation type and inspector rows with
 * Dapper, plus the history rows ordered by date, and then derives every section from that one
 * history list: reference temperatures, dose ranges, injector weights, sensor events, CO2
 * measurements and a text log. Event texts come from fixed arrays indexed by the event code minus
 * a base (100, 200, 1000, 2000 or 3000), and CatalogoEventos exposes the same mapping as a list of
 * codes and texts. The L/I/D/S helpers read columns from case-insensitive row dictionaries and
 * return 0 or an empty string when a column is missing or null.
 */
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System;
using Dapper;
using Microsoft.Data.SqlClient;

// Arma el modelo del informe de una fumigación como objeto serializable a JSON.
static class Informe
{
    /// <summary>
    /// Month abbreviations, indexed by Month-1 in FechaCorta.
    /// </summary>
    static readonly string[] Meses = new[] { "Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic" };
    /// <summary>
    /// The 17 analog sensor columns of each history row, in the same order as the P1..P15, A1, A2
    /// labels in the result's sensores array.
    /// </summary>
    public static readonly string[] Analogos = new[] { "pulpa1","pulpa2","pulpa3","pulpa4","pulpa5","pulpa6","pulpa7","pulpa8","pulpa9","pulpa10","pulpa11","pulpa12","pulpa13","pulpa14","pulpa15","ambiente1","ambiente2" };
    // Columnas de fum_fumigaciondatos con las temperaturas ingresadas por el inspector
    static readonly string[] Inspector = new[] { "tamb", "tppa1", "tppa2", "tppa3", "tppa4", "tppa5" };

    // Textos del log de eventos.
    static readonly string[] PendI = new[]{"sin evento","inicio proceso","Peso inicial cilindro","Peso final cilindro",
      "lectura normal cada 10 min","Detener ventilador.","Ingresar concentraciones N° 1","Ingresar concentraciones N° 2","Ingresar concentraciones N° 3","Ingresar concentraciones N° 4","Ingresar concentraciones N° 5",
      "Fin proceso de inyeccion","lectura normal inyeccion (ARCAICO)","timeout (fumigacion desierta)","Requiere reinyeccion","Preparar fumiscopio para lectura","Temperatura cercana al valor de anulacion","No hechos.",
      "Tiempo de fumigación finalizado.","Fumigacion Iniciada","inyectado adicional","Permitir Abortar","Fin del proceso de fumigación"};
    /// <summary>
    /// Texts for codes 200-299, indexed by code-200; index 0 is the "no event" entry.
    /// </summary>
    static readonly string[] PendNr = new[]{"sin evento","No registrado :Inicio Proceso","No registrado :Peso inicial cilindro","No registrado :Peso final cilindro","Posible corte de energia durante este tiempo","Posible corte de energia durante este tiempo","No se ingreso concentraciones N° 1","No se ingreso concentraciones N° 2","No se ingreso concentraciones N° 3","No se ingreso concentraciones N° 4","No se ingreso concentraciones N° 5",
      "No registrado :Fin proceso de inyeccion","Posible corte de energia durante este tiempo","No registrado :timeout.","No registrado :Requiere reinyeccion.","Preparar fumiscopio para lectura","Temperatura cercana al valor de anulacion","No hechos.","Fumigacion no terminada correctamente.","No registrado :fumigacion Iniciada","No registrado :inyectado adicional","Permitir abortar","Fin del Proceso de fumigacion"};
    /// <summary>
    /// Texts for codes 3000-3999, indexed by code-3000, and the base for EfectosW.
    /// </summary>
    static readonly string[] Efectos = new[]{"sin evento","dumper abierto","ventilador operando","válvula inyección abierta","dumper cerrado","ventilador detenido, encienda ventilador","válvula inyección cerrada.",
      "temperatura bajo rango minimo.","temperatura ambiente baja","temperatura evaporador baja","temperatura pulpa desconectada","temperatura ambiente desconectada","temperatura evaporador desconectada","precaucion :temperatura cercana al rango inferior","cambio de dosis","precaucion :temperatura cercana a valor de anulacion"};
    /// <summary>
    /// Texts for codes 2000-2999, indexed by code-2000.
    /// </summary>
    static readonly string[] EfectosE = new[]{"sin evento","apertura de dumper improcedente","ventilador operando","re-inyección improcedente, cierre válvula","dumper cerrado","ventilador detenido, encienda ventilador","válvula inyección cerrada.",
      "temperatura bajo rango minimo.","temperatura ambiente baja","temperatura evaporador baja","temperatura pulpa desconectada","temperatura ambiente desconectada","temperatura evaporador desconectada","precaucion :temperatura cercana al rango inferior","cambio de dosis","precaucion :temperatura cercana a valor de anulacion"};
    /// <summary>
    /// Same texts as Efectos with a warning prefix on every entry except index 0; used for codes
    /// 1000-1999.
    /// </summary>
    static readonly string[] EfectosW = Efectos.Select((s, i) => i == 0 ? s : "advertencia :" + s).ToArray();

    // Catálogo de eventos: código → texto del evento, con mayúscula inicial.
    public static object CatalogoEventos()
    {
        var l = new List<object>();
        // Starts at index 1 so the "sin evento" entries never get a code, and capitalizes only the
        // first character; Agregar(100, PendI) yields eventid 101 with text "Inicio proceso".
        void Agregar(int baseCode, string[] arr, string pref = "")
        {
            for (int i = 1; i < arr.Length; i++)
            {
                string t = pref + arr[i];
                l.Add(new { eventid = baseCode + i, texto = char.ToUpper(t[0]) + t.Substring(1) });
            }
        }
        Agregar(100, PendI);
        Agregar(200, PendNr);
        // Codes 1000+ get the warning-prefixed texts and codes 3000+ get the plain ones, matching
        // the log section of Construir.
        Agregar(1000, EfectosW);
        Agregar(2000, EfectosE);
        Agregar(3000, Efectos);
        return l;
    }

    /// <summary>
    /// Converts Unix seconds to the server's local time, and every report date goes through here.
    /// </summary>
    public static DateTime ADate(long epoch) => DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
    /// <summary>
    /// Day 5 of March gives "05-Mar-" plus a two-digit year; the month names come from Meses, so
    /// they do not depend on the culture.
    /// </summary>
    static string FechaCorta(long e) { var d = ADate(e); return $"{d:dd}-{Meses[d.Month-1]}-{d:yy}"; }
    /// <summary>
    /// The format string starts with a space, so date and time come out separated, as in "05-Mar-24
    /// 14:03:09".
    /// </summary>
    static string FechaLarga(long e) => FechaCorta(e) + ADate(e).ToString(" HH:mm:ss");
    static string Hora(long e) => ADate(e).ToString("HH:mm:ss");
    /// <summary>
    /// Local time without an offset.
    /// </summary>
    static string Iso(long e) => ADate(e).ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>
    /// A missing key or a null value reads as 0; a present value goes through Convert.ToInt64.
    /// </summary>
    static long L(IDictionary<string, object> r, string k) => r.TryGetValue(k, out var v) && v is not null ? Convert.ToInt64(v) : 0;
    /// <summary>
    /// Narrowing cast of the 64-bit value from L.
    /// </summary>
    static int I(IDictionary<string, object> r, string k) => (int)L(r, k);
    static decimal D(IDictionary<string, object> r, string k) => r.TryGetValue(k, out var v) && v is not null ? Convert.ToDecimal(v) : 0m;
    /// <summary>
    /// Values are trimmed; missing or null values become an empty string.
    /// </summary>
    static string S(IDictionary<string, object> r, string k) => r.TryGetValue(k, out var v) && v is not null ? v.ToString()!.Trim() : "";

    // Los resultados dinámicos de Dapper son IDictionary<string, object>.
    // Se copian a un diccionario sin distinción entre mayúsculas y minúsculas: las columnas que llegan como
    // DBNull se registran como null, de modo que I/L/D/S las leen como vacías.
    static IDictionary<string, object> Fila(object o)
        => ((IDictionary<string, object>)o).ToDictionary(k => k.Key, k => k.Value is DBNull ? null : k.Value, StringComparer.OrdinalIgnoreCase);

    // porcentaje de dosis de cada rango, según el tipo de dosis
    static int[] Rangos(int tipoDosis) => tipoDosis switch
    {
        2 => new[] { 0, 64, 64 }, 3 => new[] { 0, 48, 48 }, 4 => new[] { 0, 56, 56, 48, 48 },
        5 => new[] { 0, 192, 192, 160, 160, 72, 72, 56, 56, 40, 40 }, 6 => new[] { 0, 56, 56 }, 7 => new[] { 0, 64, 64 }, 1 => new[] { 0, 32, 32 },
        _ => new[] { 0, 64, 64, 48, 48, 40, 40, 32, 32, 24, 24 },
    };

    /// <summary>
    /// Rounds to one decimal with halves away from zero: 2.25 becomes 2.3.
    /// </summary>
    static decimal Dec1(decimal v) => Math.Round(v, 1, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture gives a dot separator, and the optional digit drops a trailing zero: 12.0
    /// becomes "12", 12.34 becomes "12.3".
    /// </summary>
    static string Gr(decimal v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null when no fumigation has this id; otherwise it runs the queries one after another
    /// on the given connection and returns the report object.
    /// </summary>
    public static async System.Threading.Tasks.Task<object?> Construir(SqlConnection db, long id)
    {
        var raw = await db.QuerySingleOrDefaultAsync("select * from fum_fumigacion where id=@id", new { id });
        if (raw is null) return null;
        // Held as dynamic, so the helper calls that take fum are bound at run time.
        dynamic fum = Fila(raw);

        // si la fumigación viene de una re-inyección, los datos (historial, peso) salen del inyector derivado
        long derivada = fum["derivada_de"] is not null ? L(fum, "derivada_de") : id;
        // A derivada_de of 0 counts as no parent, so history falls back to this fumigation's own
        // id.
        if (derivada == 0) derivada = id;

        // QuerySingleAsync requires exactly one plant row with id 1.
        dynamic planta = Fila(await db.QuerySingleAsync("select * from fum_planta where id=1"));
        dynamic? cam = await db.QuerySingleOrDefaultAsync("select * from fum_camara where id=@c", new { c = I(fum, "camara") });
        // A missing chamber becomes an empty dictionary, so later reads return 0 or "" instead of
        // failing.
        cam = cam is not null ? Fila(cam) : new System.Collections.Generic.Dictionary<string, object>();
        dynamic? tipo = await db.QuerySingleOrDefaultAsync("select * from fum_tipofumigacion where id=@t", new { t = I(fum, "tipofumigacion") });
        tipo = tipo is not null ? Fila(tipo) : new System.Collections.Generic.Dictionary<string, object>();
        // datos ingresados por el inspector
        dynamic? datos = await db.QuerySingleOrDefaultAsync("select * from fum_fumigaciondatos where fumigacion=@id", new { id });
        // Same fallback for the inspector data, so every reference temperature reads as 0 and
        // counts as absent.
        datos = datos is not null ? Fila(datos) : new System.Collections.Generic.Dictionary<string, object>();

        // The history is ordered by date, then id; inicio, final, the slot logic for weights and
        // the first-match choices below all rely on this order.
        var h = (await db.QueryAsync("select * from fum_historial where id_fumigacion=@d order by fecha, id", new { d = derivada })).Select(Fila).ToList();

        // Chamber area, the multiplier for the dose weights in rangoInicial and rangoDosis.
        decimal reduccion = D(cam, "metroscuadrados");
        // Percentage per dose range index; index 0 is always 0.
        int[] dosis = Rangos(I(fum, "tipodosis"));
        // Epoch of the first and last history rows, or 0 when there is no history.
        long inicio = h.Count > 0 ? L(h[0], "fecha") : 0, final = h.Count > 0 ? L(h[h.Count - 1], "fecha") : 0;

        // ---------- referenciales ----------
        var referenciales = new List<object>();
        // 555 is the "no reading" sentinel, so refMin stays 555 when the inspector entered nothing
        // usable.
        decimal refMin = 555; string refSensor = ""; int tmin = 555;
        foreach (var ins in Inspector)
        {
            int v = I(datos, ins);
            // Both 555 and 0 count as no reading, so an entered 0 is dropped too.
            bool nula = v == 555 || v == 0;
            referenciales.Add(new { etiqueta = ins, valor = nula ? null : (int?)v });
            if (!nula)
            {
                if (v < tmin) tmin = v;
                // Strict less-than keeps the first sensor on ties; Substring(1) drops the leading
                // "t", so "tppa3" becomes "ppa3".
                if (v < refMin) { refMin = v; refSensor = ins.Substring(1); }
            }
        }
        // Tenths of a degree to degrees: 123 becomes 12.3, and the unset 555 becomes 55.5.
        refMin /= 10;

        // ---------- rangos de dosis ----------
        var rangos = h.Where(h => I(h, "eventid") == 3003).ToList();

        // Both stay null when the history has no 3003 event.
        object rangoInicial = null; object rangoDosis = null;

        // El porcentaje de inyección se toma del primer cambio a otro rango de dosis;
        // si no hubiera, del primero desde el inicio.
        if (rangos.Count > 0)
        {
            int rango0i = I(rangos[0], "rangodosis");
            int tmin2 = 555;
            // Readings at or below -500 (such as -555) are skipped, and 555 never beats the
            // starting 555, so both sentinels are ignored.
            foreach (string a in Analogos) { int va = I(rangos[0], a); if (va > -500 && va < tmin2) tmin2 = va; }
            // An inspector reading counts when it is lower than every sensor in this row.
            if (tmin < tmin2) tmin2 = tmin;
            // A range index beyond the table gives 0 percent.
            int p0 = rango0i < dosis.Length ? dosis[rango0i] : 0;
            long inifecha = L(rangos[0], "fecha");
            // For example, pct 64 with 123.4 m² gives 64*123.4/100 = 78.976, rounded up to 79 and
            // shown as 7.9; tmin2 125 shows as 12.5.
            rangoInicial = new { pct = p0, temp = (decimal)tmin2 / 10, fecha = FechaLarga(inifecha), peso = Math.Ceiling(p0 * reduccion / 100) / 10 };

            var otroRango = rangos.Where(h => I(h, "rangodosis") != rango0i).ToList();
            // Every 3003 row dates at or after the first one, so the fallback always starts with
            // rangos[0] itself.
            var candidatos = otroRango.Count > 0 ? otroRango : rangos.Where(h => L(h, "fecha") >= inifecha).ToList();
            var h0 = candidatos[0];
            tmin2 = 555;
            foreach (string a in Analogos) { int va = I(h0, a); if (va > -500 && va < tmin2) tmin2 = va; }
            // The inspector minimum takes part only in that fallback, not when a real range change
            // was found.
            if (tmin < tmin2 && otroRango.Count == 0) tmin2 = tmin;
            int rango1 = I(h0, "rangodosis");
            int pct = rango1 < dosis.Length ? dosis[rango1] : 0;
            rangoDosis = new { pct, temp = (decimal)tmin2 / 10, fecha = FechaLarga(L(h0, "fecha")), peso = Math.Ceiling(pct * reduccion / 100) / 10 };
        }

        // ---------- pesos inyector ----------
        long t1 = h.Where(h => I(h, "eventid") == 120).Select(h => L(h, "fecha")).FirstOrDefault();
        // Up to four weight readings each. Slots 0-1 hold readings before the first 120 event
        // (t1), and slots 2-3 hold readings after it; anything past the fourth is dropped.
        var pInj = new Bal[4]; var pRecu = new Bal[4];
        long[] fInj = new long[4], fRecu = new long[4];
        int iInj = 0, iRecu = 0;
        // 102 is the cylinder's initial weight and 103 its final weight (PendI indexes 2 and 3).
        foreach (var r in h.Where(h => I(h, "eventid") is 102 or 103))
        {
            long fe = L(r, "fecha");
            var bal = new Bal(L(r, "id"), D(r, "pesoinyeccion"));
            if (I(r, "eventid") == 102)
            {
                // When a reading after t1 comes while only slot 0 is filled, slot 1 is skipped.
                // For example, one reading before t1 and one after fill slots 0 and 2.
                if (t1 < fe && t1 != 0 && iInj == 1) iInj += 1;
                if (iInj < 4) pInj[iInj] = bal;
                iInj++;
            }
            else
            {
                if (t1 < fe && t1 != 0 && iRecu == 1) iRecu += 1;
                if (iRecu < 4) pRecu[iRecu] = bal;
                iRecu++;
            }
        }
        // Counters are reset so the valve-open (3003) and valve-close (3006) dates get the same
        // slotting.
        iInj = 0; iRecu = 0;
        foreach (var r in h.Where(h => I(h, "eventid") is 3003 or 3006))
        {
            long fe = L(r, "fecha");
            if (I(r, "eventid") == 3003)
            {
                if (t1 < fe && t1 != 0 && iInj == 1) iInj += 1;
                if (iInj < 4) fInj[iInj] = fe;
                iInj++;
            }
            else
            {
                if (t1 < fe && t1 != 0 && iRecu == 1) iRecu += 1;
                if (iRecu < 4) fRecu[iRecu] = fe;
                iRecu++;
            }
        }
        // A missing second close date falls back to the first one, and the fourth to the third.
        if (fRecu[1] == 0) fRecu[1] = fRecu[0];
        if (fRecu[3] == 0) fRecu[3] = fRecu[2];

        // Empty slots weigh 0.
        static decimal Peso(Bal[] arr, int i) => arr[i]?.peso ?? 0m;
        // 0 means no date and serializes as null.
        static string FechaONula(long e) => e != 0 ? FechaLarga(e) : null;

        // Initial minus final weight for slots 0 and 1: 50.0 - 42.3 with an empty slot 1 gives
        // 7.7.
        decimal entradoCilindro = Dec1(Peso(pInj, 0) - Peso(pRecu, 0) + Peso(pInj, 1) - Peso(pRecu, 1));
        // The same sum for slots 2 and 3, the readings taken after t1.
        decimal entradoRecuperacion = Dec1(Peso(pInj, 2) - Peso(pRecu, 2) + Peso(pInj, 3) - Peso(pRecu, 3));
        var pesos = new
        {
            inyecciones = pInj,
            recuperaciones = pRecu,
            inyeccion1 = FechaONula(fInj[0]),
            reinyeccion1 = FechaONula(fRecu[1]),
            inyeccion2 = FechaONula(fInj[2]),
            reinyeccion2 = FechaONula(fRecu[3]),
            entradoCilindro,
            entradoRecuperacion,
            entradoTotal = entradoCilindro + entradoRecuperacion,
        };

        // ---------- eventos ----------
        var evs = new List<object>(); decimal minAmb = 5555; string evFechaMin = "", evHoraMin = "", evSensorMin = "";
        // Keeps codes 22, 101, 104 and 122, plus every code from 1000 up.
        foreach (var r in h.Where(r => { int v = I(r, "eventid"); return v is 22 or 101 or 104 or 122 || v >= 1000; }))
        {
            // Raw readings in tenths, including the sentinels, so each row keeps all 17 positions.
            var anal = new List<int>();
            for (int i = 0; i < Analogos.Length; i++)
            {
                int a = I(r, Analogos[i]);
                anal.Add(a);
                // Tracks the lowest reading in degrees across all kept rows, skipping 555 and
                // -555; ties keep the earlier row.
                if (a != 555 && a != -555 && a / 10m < minAmb) { minAmb = a / 10m; evFechaMin = FechaCorta(L(r, "fecha")); evHoraMin = Hora(L(r, "fecha")); evSensorMin = Analogos[i]; }
            }
            evs.Add(new
            {
                id = L(r, "id"),
                isoDate = Iso(L(r, "fecha")),
                fecha = FechaCorta(L(r, "fecha")),
                hora  = Hora(L(r, "fecha")),
                eventid = I(r, "eventid"),
                analogo = anal,
                valvula = I(r, "valvula") != 256 ? "CE" : "AB",
                ventilador = I(r, "ventilador") != 256 ? "AP" : "EN",
                dumper = I(r, "dumper") != 256 ? "CE" : "AB",
            });
        }
        // Reports the sensor minimum when one was found and it is not above the inspector minimum;
        // otherwise the inspector minimum, with the start date.
        string eventosResumen = minAmb <= refMin && minAmb != 5555 ? $"{Gr(minAmb)} (°C) el : {evFechaMin} {evHoraMin}    en el sensor {evSensorMin}" : $"{Gr(refMin)} (°C) el : {FechaLarga(inicio)}  en el ingreso por insp. {refSensor}";

        // ---------- registro de mediciones CO2 ----------
        int nMed = I(cam, "mediciones_concentraciones");
        // Counts outside 1..6 fall back to 5 columns.
        if (nMed < 1 || nMed > 6) nMed = 5;
        var codigos = new[] { "Pta.", "Med.", "Fdo.", "Int.Pta.", "Int.Fdo.", "Extra" }.Take(nMed).ToArray();
        var mediciones = new List<object>();
        // Codes 106-110 are concentration entries 1 to 5. OrderBy is stable, so rows with the same
        // code keep their date order.
        foreach (var h2 in h.Where(h => { int v = I(h, "eventid"); return v >= 106 && v <= 110; }).OrderBy(h => I(h, "eventid")))
        {
            // A value like "X|2" credits the Operador; no second part, or anything else, credits
            // the Inspector.
            var parts = S(h2, "equipo").Split('|');
            mediciones.Add(new
            {
                id = L(h2, "id"),
                isoDate = Iso(L(h2, "fecha")),
                fecha = FechaCorta(L(h2, "fecha")),
                hora = Hora(L(h2, "fecha")),
                valores = Enumerable.Range(1, nMed).Select(i => I(h2, "concentracion" + i)).ToList(),
                equipo = parts[0],
                analist = parts.Length > 1 && parts[1] == "2" ? "Operador" : "Inspector",
            });
        }

        // ---------- log de eventos ----------
        var log = new List<object>();
        // Shared by the initial-weight (2) and final-weight (3) lines, so both readings of one
        // injection show the same number.
        int nIny = 0;
        foreach (var r in h)
        {
            int ev = I(r, "eventid");
            long f = L(r, "fecha");
            decimal peso = D(r, "pesoinyeccion");
            string texto = null;
            int cod = ev;
            // Codes 100-199 map to 0-99, so 106 and a raw 6 use the same PendI entry.
            if (cod >= 100 && cod <= 199) cod -= 100;

            // Accepts codes 100-199, and raw codes 0-99 except 4; codes past the end of PendI get
            // an empty text.
            if (ev >= 100 && ev <= 199 || cod >= 0 && cod <= 99 && cod != 4)
            {
                texto = cod < PendI.Length ? PendI[cod] : "";
                if (cod >= 6 && cod <= 10)
                {
                    // Always checks all six concentration columns, whatever nMed is.
                    int[] conc = Enumerable.Range(1, 6).Select(i => I(r, "concentracion" + i)).ToArray();
                    int dif = 0;
                    foreach (int c1 in conc)
                        foreach (int c2 in conc)
                            dif = Math.Max(dif, Math.Abs(c1 - c2));
                    // Largest pairwise difference: values 1200 and 2500 give 1300, which adds the
                    // note.
                    if (dif > 999) texto += $" (concentracion difiere en mas de {dif} g/m3)";
                }
                if (cod == 2)
                {
                    // Incremented only on initial weights; the final-weight line reuses the
                    // current number.
                    nIny++;
                    texto += $" {nIny} : {Gr(peso)} Kg.";
                    // Readings after t1 are labelled as re-injection.
                    if (t1 != 0 && f > t1) texto = "Re-inyeccion " + texto;
                }
                if (cod == 3)
                {
                    texto += $" {nIny} : {Gr(peso)} Kg.";
                    if (t1 != 0 && f > t1) texto = "Re-inyeccion " + texto;
                }
                // The stored weight is negated for display: -3.5 shows as "3.5 Kg.".
                if (cod == 20) texto = texto + " " + Gr(-peso) + " Kg.";
            }
            else if (ev >= 200 && ev <= 299) texto = ev - 200 < PendNr.Length ? PendNr[ev - 200] : "";
            else if (ev >= 1000 && ev <= 1999) texto = ev - 1000 < EfectosW.Length ? EfectosW[ev - 1000] : "";
            else if (ev >= 2000 && ev <= 2999) texto = ev - 2000 < EfectosE.Length ? EfectosE[ev - 2000] : "";
            else if (ev >= 3000 && ev <= 3999) texto = ev - 3000 < Efectos.Length ? Efectos[ev - 3000] : "";

            // Codes that match no branch (raw 4, negatives, 300-999, 4000 and above) keep a null
            // text and are left out of the log.
            if (texto != null)
            {
                // Empty texts are still logged, with nothing to capitalize.
                if (texto.Length > 0) texto = char.ToUpper(texto[0]) + texto.Substring(1);
                log.Add(new { id = L(r, "id"), fecha = FechaCorta(f), hora = Hora(f), iso = Iso(f), eventid = ev, pesokg = peso, tipo = texto });
            }
        }

        // The JSON shape. Fields read from missing rows appear as 0 or empty strings.
        return new
        {
            // ---- información general (bloque INFORMACION GENERAL) ----
            id,
            folio = id % 100000L,
            // la referencia y la firma indican el inyector, no la re-inyección
            derivada_de = derivada,
            titulo1 = S(planta, "tituloreporte1"), titulo2 = S(planta, "tituloreporte2"),
            camara = I(fum, "camara"), camaraNombre = S(cam, "nombre"), metroscuadrados = reduccion,
            tipofumigacion = I(fum, "tipofumigacion"), tipoNombre = S(tipo, "nombreoficial"),
            inicio = inicio == 0 ? "" : FechaLarga(inicio), final = final == 0 ? "" : FechaLarga(final),
            // ---- conformidad de temperaturas (rangos) ----
            rangoInicial, rangoDosis,
            pesos, referenciales,
            datos = new
            {
                producto = S(datos, "producto1"), pallets = I(datos, "pallets1"), cajas = I(datos, "cajas1"), procedencia = S(datos, "procedencia1"),
                origen = S(datos, "origen1"), destino = S(datos, "destino1"),
                certificado1_ini = S(datos, "certificado1_ini"), certificado1_fin = S(datos, "certificado1_fin"),
                certificado2_ini = S(datos, "certificado2_ini"), certificado2_fin = S(datos, "certificado2_fin"),
                inspector = S(datos, "inspector"), operador = S(datos, "operador"), duracion = I(datos, "duracion"),
            },
            sensores = new[] { "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10", "P11", "P12", "P13", "P14", "P15", "A1", "A2" },
            eventos = evs,
            eventosResumen,
            codigos, mediciones,
            log,
        };
    }
}

/// <summary>
/// One cylinder weight reading, keyed by its history row id; unfilled slots in the pesos arrays
/// serialize as null.
/// </summary>
record Bal(long id, decimal peso);
