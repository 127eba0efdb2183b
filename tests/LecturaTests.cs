/*
 * Tests the read endpoints over HTTP against the class's own Entorno loaded with the sample data:
 * the process list, the catalogs, the report JSON, the PDF and a database that cannot be reached.
 * Process 2 is derived from process 1 and has no ficha. Its report and list entry take their
 * history from process 1, so most expected numbers come from that shared history. One test writes
 * tppa1 on process 1, and that value stays in this class's database for any test that runs later.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf.IO;
using Xunit;

public class LecturaTests(Entorno e) : IClassFixture<Entorno>
{
    [Fact]
    public async Task ListaLosProcesosConElInicioYFinDelInyector()
    {
        var l = (await e.Json("/api/procesos")).EnumerateArray().ToList();
        // The expected order puts the newest id first: 2, then 1.
        Assert.Equal(new[] { 2, 1 }, l.Select(p => p.GetProperty("id").GetInt32()));
        Assert.Equal("Cámara 2", l[0].GetProperty("camaraNombre").GetString());
        Assert.Equal("Ciruela", l[0].GetProperty("tipoNombre").GetString());
        // Process 2 has no ficha, so its producto comes out as JSON null rather than being left
        // out.
        Assert.Equal(JsonValueKind.Null, l[0].GetProperty("producto").ValueKind);
        // El derivado toma inicio y fin del historial de su inyector.
        Assert.Equal(l[1].GetProperty("inicio").GetString(), l[0].GetProperty("inicio").GetString());
        // The start and end of the injector's history are expected to be different times.
        Assert.NotEqual(l[1].GetProperty("inicio").GetString(), l[1].GetProperty("fin").GetString());
        Assert.Equal(new[] { "Uva de mesa", "M. Soto", "J. Pérez" },
            new[] { "producto", "inspector", "operador" }.Select(c => l[1].GetProperty(c).GetString()));
    }

    [Fact]
    public async Task CatalogosTraenCamarasTiposYEventos()
    {
        var c = await e.Json("/api/catalogos");
        // Cameras and types are expected in alphabetical order of their names.
        Assert.Equal(new[] { "Cámara 1", "Cámara 2" }, c.GetProperty("camaras").EnumerateArray().Select(x => x.GetProperty("nombre").GetString()));
        Assert.Equal(new[] { "Ciruela", "Kiwi", "Uva de mesa" }, c.GetProperty("tipos").EnumerateArray().Select(x => x.GetProperty("nombre").GetString()));
        // ToDictionary throws on a repeated eventid, so this line also requires the catalog to
        // list each event once.
        var ev = c.GetProperty("eventos").EnumerateArray().ToDictionary(x => x.GetProperty("eventid").GetInt32(), x => x.GetProperty("texto").GetString());
        Assert.Equal("Inicio proceso", ev[101]);
        Assert.Equal("Advertencia :temperatura bajo rango minimo.", ev[1007]);
        Assert.Equal("Válvula inyección abierta", ev[3003]);
    }

    [Fact]
    public async Task InformeDelDerivadoUsaElHistorialDelInyector()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await e.Http.GetAsync("/api/procesos/99")).StatusCode);
        var m = await e.Json("/api/procesos/2");
        Assert.Equal(1, m.GetProperty("derivada_de").GetInt32());
        var pesos = m.GetProperty("pesos");
        // 102/103 antes del evento 120 van a la ranura 0, los de después a la 2.
        Assert.Equal(new decimal?[] { 125.4m, null, 98.15m, null },
            pesos.GetProperty("inyecciones").EnumerateArray().Select(b => b.ValueKind == JsonValueKind.Null ? (decimal?)null : b.GetProperty("peso").GetDecimal()));
        Assert.Equal(27.3m, pesos.GetProperty("entradoCilindro").GetDecimal());
        Assert.Equal(8.2m, pesos.GetProperty("entradoRecuperacion").GetDecimal());
        // The total is the cylinder amount plus the recovery amount: 27.3 + 8.2 = 35.5.
        Assert.Equal(35.5m, pesos.GetProperty("entradoTotal").GetDecimal());
        // Rangos 1 y 3 con el tipo de dosis 4 y los 40 m² de la cámara 2; sin ficha, solo cuentan los sensores.
        var r0 = m.GetProperty("rangoInicial"); var r1 = m.GetProperty("rangoDosis");
        Assert.Equal((56, 2.3m, 13.5m), (r0.GetProperty("pct").GetInt32(), r0.GetProperty("peso").GetDecimal(), r0.GetProperty("temp").GetDecimal()));
        Assert.Equal((48, 2.0m, 11.0m), (r1.GetProperty("pct").GetInt32(), r1.GetProperty("peso").GetDecimal(), r1.GetProperty("temp").GetDecimal()));
        var log = m.GetProperty("log").EnumerateArray().Select(x => x.GetProperty("tipo").GetString()).ToList();
        // Weights in the log texts are printed with a point as the decimal separator ("125.4"). A
        // whole weight has no decimals ("90").
        Assert.Contains("Peso inicial cilindro 1 : 125.4 Kg.", log);
        Assert.Contains("Re-inyeccion Peso final cilindro 2 : 90 Kg.", log);
        Assert.Contains("Advertencia :temperatura bajo rango minimo.", log);
        // Only these two measurement rows are expected, inspector first.
        Assert.Equal(new[] { "Inspector", "Operador" }, m.GetProperty("mediciones").EnumerateArray().Select(x => x.GetProperty("analist").GetString()));
        Assert.StartsWith("9.8 (°C)", m.GetProperty("eventosResumen").GetString());

        // El inyector tiene ficha: su temperatura de inspector (12.5) baja la del rango inicial.
        var m1 = await e.Json("/api/procesos/1");
        Assert.Equal(12.5m, m1.GetProperty("rangoInicial").GetProperty("temp").GetDecimal());
        // The dose range keeps 11.0, the same as for the derived process 2, because only the
        // initial range takes the inspector's temperature.
        Assert.Equal(11.0m, m1.GetProperty("rangoDosis").GetProperty("temp").GetDecimal());
        // Tras el cambio de rango solo cuentan los sensores de ese momento: un inspector más frío no lo baja.
        await e.Http.PutAsJsonAsync("/api/procesos/1/datos", new { tppa1 = 100 });
        m1 = await e.Json("/api/procesos/1");
        // Writing tppa1 = 100 moves the range change, and the initial range's temperature goes
        // from 12.5 to 10.0. The dose range stays at 11.0.
        Assert.Equal((10.0m, 11.0m), (m1.GetProperty("rangoInicial").GetProperty("temp").GetDecimal(), m1.GetProperty("rangoDosis").GetProperty("temp").GetDecimal()));
    }

    [Fact]
    public async Task PdfDelInformeConSusSecciones()
    {
        var r = await e.Http.GetAsync("/api/procesos/1/pdf");
        Assert.Equal("application/pdf", r.Content.Headers.ContentType!.MediaType);
        var pdf = await r.Content.ReadAsByteArrayAsync();
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // La ficha, las temperaturas (eventos) y las alarmas (log) abren una página cada una.
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        Assert.Equal(3, doc.PageCount);
        r = await e.Http.GetAsync("/api/procesos/2/pdf?descargar=1");
        // With descargar=1 the response names a file that includes the process id.
        Assert.Equal("informe_fumigacion_2.pdf", r.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(HttpStatusCode.NotFound, (await e.Http.GetAsync("/api/procesos/99/pdf")).StatusCode);
    }

    [Fact]
    public async Task SinBaseResponde500ConServidorBaseYUsuario()
    {
        using var app = Entorno.Programa("Server=127.0.0.1,1;Database=Fum;User ID=fum;Password=fum;Encrypt=False");
        var r = await app.CreateClient().GetAsync("/api/procesos");
        Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
        var texto = await r.Content.ReadAsStringAsync();
        Assert.Contains("Servidor: 127.0.0.1,1  Base: Fum  Usuario: fum", texto);
    }
}
