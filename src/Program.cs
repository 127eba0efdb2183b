/*
 * Hosts a minimal web API and static front end over the SQL Server fumigation tables. At startup
 * it tries a list of servers and keeps the first that opens in `cs`, which every endpoint reuses
 * through `Db()`. Read endpoints list processes and catalogs and build one process report as JSON
 * or PDF through `Informe` and `PdfInforme`. Write endpoints change lot data and history rows,
 * then log each change through `Audit`, which appends to auditoria.log under a shared lock. A
 * middleware turns unhandled `/api` exceptions into a plain-text 500 that names the server,
 * database and user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string cs = app.Configuration.GetConnectionString("Fum")!;
// Toda la conexión viene de la cadena del appsettings; solo se elige, si hace
// falta, el servidor: primero el configurado y después el reemplazo sugerido.
var csb = new SqlConnectionStringBuilder(cs) { ConnectTimeout = 4 };
string servidorConfigurado = csb.DataSource;
// The configured server is tried first, and the case-insensitive `Distinct` keeps it from being
// tried again. For example, if "localhost" is configured, it appears only once, at the head of the
// list.
var servidores = new[] { servidorConfigurado, @".\SQLEXPRESS", ".", "localhost", @"localhost\SQLEXPRESS", @"(local)\SQLEXPRESS", "(local)" }.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
// If no server opens, the loop ends without `break`, `cs` keeps its configured value, and later
// requests fail into the error middleware.
foreach (string svr in servidores)
{
    try {
        csb.DataSource = svr;
        // The probe connection is disposed when the try block ends. The saved string is rebuilt
        // from the original `cs`, so the 4-second probe timeout does not carry into request
        // connections.
        using var probar = new SqlConnection(csb.ConnectionString);
        probar.Open();
        // Dapper solo pasa la cadena tal cual: se guarda con el servidor y base elegidos.
        cs = new SqlConnectionStringBuilder(cs) { DataSource = svr }.ConnectionString;
        Console.WriteLine("Conectado a SQL Server: " + svr + (svr == servidorConfigurado ? "" : "  (configurado: " + servidorConfigurado + ")"));
        break;
    }
    catch (Exception ex) { Console.Error.WriteLine("No conecta a '" + svr + "': " + ex.GetBaseException().Message); }
}
string auditPath = Path.Combine(app.Environment.ContentRootPath, "App_Data", "auditoria.log");
Directory.CreateDirectory(Path.GetDirectoryName(auditPath)!);
// Requests run concurrently, so `Audit` appends only while holding this lock.
object auditLock = new();

// Si la base no responde, que el aviso diga servidor y base en vez de reventar en blanco.
app.Use(async (HttpContext ctx, Func<Task> next) =>
{
    try {
        await next();
    } catch (Exception ex) when (ctx.Request.Path.StartsWithSegments("/api") && !ctx.Response.HasStarted) {
        Console.Error.WriteLine(ex);
        ctx.Response.StatusCode = 500;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        // `cs` is read at request time, so the message shows the server chosen at startup.
        var b = new SqlConnectionStringBuilder(cs);
        await ctx.Response.WriteAsync($"No se pudo leer la base de datos.\nServidor: {b.DataSource}  Base: {b.InitialCatalog}  Usuario: {b.UserID}\nDetalle: {ex.GetBaseException().Message}");
    }
});

// Default files must run before static files, so that "/" is rewritten to the index page before it
// is served.
app.UseDefaultFiles();
app.UseStaticFiles();

// Each call makes a new, unopened connection. Dapper opens it for the query, and each endpoint
// disposes it with `using`.
SqlConnection Db() => new(cs);

app.MapGet("/api/procesos", async () =>
{
    using var db = Db();
    // `inicio` and `fin` come from the history of the root process, `isnull(derivada_de, id)`, so
    // a derived process shows its origin's time span. The left joins keep processes that lack a
    // chamber, type or data row.
    var rows = await db.QueryAsync(@"
        select f.id, f.derivada_de, f.camara, c.nombre as camaraNombre, f.tipofumigacion,
               rtrim(t.nombreoficial) as tipoNombre, f.estadofumigacion,
               (select min(fecha) from fum_historial h where h.id_fumigacion = isnull(f.derivada_de, f.id)) as inicio,
               (select max(fecha) from fum_historial h where h.id_fumigacion = isnull(f.derivada_de, f.id)) as fin,
               rtrim(d.producto1) as producto, rtrim(d.inspector) as inspector, rtrim(d.operador) as operador
        from fum_fumigacion f
        left join fum_camara c on c.id = f.camara
        left join fum_tipofumigacion t on t.id = f.tipofumigacion
        left join fum_fumigaciondatos d on d.fumigacion = f.id
        order by f.id desc");
    // `min`/`max` give null for a process without history, and `ADate` passes null through.
    return rows.Select(r => new { r.id, r.derivada_de, r.camara, r.camaraNombre, r.tipofumigacion, r.tipoNombre, r.estadofumigacion,
            inicio = ADate((long?)r.inicio), fin = ADate((long?)r.fin), r.producto, r.inspector, r.operador });
});

app.MapGet("/api/catalogos", async () =>
{
    using var db = Db();
    var camaras = await db.QueryAsync("select id, rtrim(nombre) as nombre from fum_camara order by id");
    var tipos = await db.QueryAsync("select id, rtrim(nombreoficial) as nombre, tipodosis, duracion from fum_tipofumigacion order by nombreoficial, duracion");
    return new { camaras, tipos, eventos = Informe.CatalogoEventos() };
});

app.MapGet("/api/procesos/{id:long}", async (long id) =>
{
    using var db = Db();
    object? informe = await Informe.Construir(db, id);
    return informe is null ? Results.NotFound() : Results.Json(informe);
});

// El PDF lo arma el servidor: descarga directa o vista en línea del reporte de un proceso.
app.MapGet("/api/procesos/{id:long}/pdf", async (long id, int? descargar) =>
{
    using var db = Db();
    object? informe = await Informe.Construir(db, id);
    if (informe is null) return Results.NotFound();
    var json = JsonSerializer.SerializeToElement(informe);
    byte[] pdf = PdfInforme.Generar(json);
    // Only `descargar=1` sends an attachment with a file name; any other value, or none, serves
    // the PDF inline.
    return descargar == 1
        ? Results.File(pdf, "application/pdf", $"informe_fumigacion_{id}.pdf")
        : Results.File(pdf, "application/pdf");
});

// ===== Escritura del editor (todo queda asentado en auditoria.log) =====

// Modo ficha: datos cortos del lote.
string[] camposDatosTxt = { "certificado1_ini", "certificado1_fin", "certificado2_ini", "certificado2_fin",
    "producto1", "procedencia1", "origen1", "destino1", "operador", "inspector" };
// These whitelists also guard the SQL, because field names are concatenated into the statements.
string[] camposDatosInt = { "pallets1", "cajas1", "tamb", "tppa1", "tppa2", "tppa3", "tppa4", "tppa5", "duracion" };

app.MapPut("/api/procesos/{id:long}/datos", async (long id, Dictionary<string, JsonElement> body) =>
{
    using var db = Db();
    if (await db.ExecuteScalarAsync<int>("select count(*) from fum_fumigacion where id=@id", new { id }) == 0)
        return Results.NotFound();
    // La ficha puede no existir: la fila de fum_fumigaciondatos se crea cuando hace falta.
    if (await db.ExecuteScalarAsync<int>("select count(*) from fum_fumigaciondatos where fumigacion=@id", new { id }) == 0)
        await db.ExecuteAsync("insert into fum_fumigaciondatos (fumigacion) values (@id)", new { id });
    // Fields are applied one by one without a transaction. A disallowed field returns 400 after
    // the earlier fields in the body have already been written and audited.
    foreach (var (campo, val) in body)
    {
        // These two fields live on `fum_fumigacion`, not on the data row. `GetInt32` throws on a
        // non-integer value, which surfaces as a 500.
        if (campo == "tipofumigacion" || campo == "camara")
        {
            int nuevo = val.GetInt32();
            var viejo = await db.ExecuteScalarAsync("select " + campo + " from fum_fumigacion where id=@id", new { id });
            await db.ExecuteAsync("update fum_fumigacion set " + campo + "=@v where id=@id", new { v = nuevo, id });
            Audit("fum_fumigacion", id, campo, viejo, nuevo);
            continue;
        }
        object v;
        // JSON null becomes an empty string for text fields.
        if (camposDatosTxt.Contains(campo)) v = val.ValueKind == JsonValueKind.Null ? "" : val.ToString();
        else if (camposDatosInt.Contains(campo)) v = int.TryParse(val.ToString(), out int n) ? n : 0;
        else return Results.BadRequest("Campo no permitido: " + campo);
        // The old value is read before the update so the audit line can show the before and after
        // values.
        var old = await db.ExecuteScalarAsync("select " + campo + " from fum_fumigaciondatos where fumigacion=@id", new { id });
        await db.ExecuteAsync("update fum_fumigaciondatos set " + campo + "=@v where fumigacion=@id", new { v, id });
        Audit("fum_fumigaciondatos", id, campo, old, v);
    }
    return Results.Ok();
});

// Celdas del historial: solo columnas sueltas (fecha visual vía epoch, ints y el decimal peso).
var camposHist = new HashSet<string>(
    Enumerable.Range(1, 15).Select(i => $"pulpa{i}").Concat(new[] { "ambiente1", "ambiente2", "evaporador", "dumper", "ventilador", "valvula", "eventid", "rangodosis" })
              .Concat(Enumerable.Range(1, 6).Select(i => $"concentracion{i}")));

app.MapPut("/api/historial/{id:long}", async (long id, Dictionary<string, JsonElement> body) =>
{
    using var db = Db();
    foreach (var (campo, val) in body)
    {
        object v;
        if (campo == "fecha") v = EpochDesdeISO(val.GetString()!);
        else if (campo == "pesoinyeccion") v = decimal.Parse(val.ToString().Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
        else if (campo == "equipo") v = val.ToString();
        else if (camposHist.Contains(campo)) v = val.GetInt32();
        else return Results.BadRequest("Campo no permitido: " + campo);
        // There is no existence check. An unknown id reads a null old value, updates no row and
        // still returns 200.
        var old = await db.ExecuteScalarAsync("select " + campo + " from fum_historial where id=@id", new { id });
        await db.ExecuteAsync("update fum_historial set " + campo + "=@v where id=@id", new { v, id });
        Audit("fum_historial", id, campo, old, v);
    }
    return Results.Ok();
});

app.MapPost("/api/procesos/{id:long}/historial", async (long id, Dictionary<string, JsonElement> body) =>
{
    using var db = Db();
    // New rows attach to the root process. For example, a row added to process 12, derived from 7,
    // gets `id_fumigacion` 7. A null result means the process does not exist.
    long? derivada = await db.ExecuteScalarAsync<long?>("select isnull(derivada_de,id) from fum_fumigacion where id=@id", new { id });
    if (derivada is null) return Results.NotFound();
    // Without `fecha`, the current time is used as Unix seconds.
    long fecha = body.TryGetValue("fecha", out var f) ? EpochDesdeISO(f.GetString()!) : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    int eventid = body.TryGetValue("eventid", out var e) ? e.GetInt32() : 104;
    string campos = string.Join(",", Enumerable.Range(1, 15).Select(i => $"pulpa{i}")) + ",ambiente1,ambiente2,evaporador";
    // 15 pulpa columns plus ambiente1, ambiente2 and evaporador make 18, matching the 18 repeated
    // values.
    string vals = string.Join(",", Enumerable.Repeat("555", 18));
    // `scope_identity()` returns the identity created by this insert in the same batch. It is cast
    // to bigint for `ExecuteScalarAsync<long>`.
    var nuevo = await db.ExecuteScalarAsync<long>($@"
        insert into fum_historial (id_fumigacion, fecha, eventid, {campos}, dumper, ventilador, valvula,
            concentracion1, concentracion2, concentracion3, concentracion4, concentracion5, concentracion6, rangodosis, pesoinyeccion, equipo)
        values (@d, @fecha, @eventid, {vals}, 768, 256, 768, -555, -555, -555, -555, -555, -555, 0, 0, '');
        select cast(scope_identity() as bigint)", new { d = derivada, fecha, eventid });
    Audit("fum_historial", nuevo, "INSERT", null, $"proceso {derivada} evento {eventid}");
    return Results.Ok(new { id = nuevo });
});

app.MapDelete("/api/historial/{id:long}", async (long id) =>
{
    using var db = Db();
    // The whole row is read before deleting so the audit log keeps its full content as JSON.
    // Dapper's dynamic row is cast to a dictionary for serialization.
    var antes = await db.QuerySingleOrDefaultAsync("select * from fum_historial where id=@id", new { id });
    if (antes is null) return Results.NotFound();
    await db.ExecuteAsync("delete from fum_historial where id=@id", new { id });
    Audit("fum_historial", id, "DELETE", JsonSerializer.Serialize((IDictionary<string, object?>)antes), null);
    return Results.Ok();
});

// Writes one tab-separated line in local time: timestamp, table, id, field, old value, "=>", new
// value. A failed write is only reported on stderr, so the database change stands.
void Audit(string tabla, long id, string campo, object? antes, object? despues)
{
    try { lock (auditLock) File.AppendAllText(auditPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{tabla}\t{id}\t{campo}\t{antes}\t=>\t{despues}{Environment.NewLine}"); }
    catch (Exception ex) { Console.Error.WriteLine("AUDITORIA FALLÓ: " + ex.Message); }
}

// `Run` blocks until shutdown. All middleware and routes must be registered above this line.
app.Run();
