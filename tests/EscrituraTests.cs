using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

public class EscrituraTests(Entorno e) : IClassFixture<Entorno>
{
    /// <summary>
    /// Posts the new row to the history of the given process and fails the test on any non-success
    /// status. It returns the "id" property of the response JSON, which is the key the other
    /// helpers and endpoints use.
    /// </summary>
    async Task<long> NuevaFila(long proceso, object cuerpo)
    {
        var r = await e.Http.PostAsJsonAsync($"/api/procesos/{proceso}/historial", cuerpo);
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
    }

    /// <summary>
    /// The cast to nullable JsonElement makes FirstOrDefault give null when no element of the array
    /// has that id. A non-nullable JsonElement would give a default element instead, and
    /// BorrarFilaAuditaSusValores relies on that null.
    /// </summary>
    static JsonElement? Fila(JsonElement m, string lista, long id) =>
        m.GetProperty(lista).EnumerateArray().Cast<JsonElement?>().FirstOrDefault(x => x!.Value.GetProperty("id").GetInt64() == id);

    [Fact]
    public async Task FichaCreaLaFilaDeDatosYAudita()
    {
        // The numbered fields are sent as text ("12") but read back under the names producto and
        // pallets, with pallets as a number. Camera 1 reads back through its name, "Cámara 1".
        var r = await e.Http.PutAsJsonAsync("/api/procesos/2/datos", new { producto1 = "Ciruela roja", pallets1 = "12", camara = 1 });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var m = await e.Json("/api/procesos/2");
        Assert.Equal("Ciruela roja", m.GetProperty("datos").GetProperty("producto").GetString());
        Assert.Equal(12, m.GetProperty("datos").GetProperty("pallets").GetInt32());
        Assert.Equal("Cámara 1", m.GetProperty("camaraNombre").GetString());
        var log = File.ReadAllText(e.Auditoria);
        // The old value of producto1 is empty because the datos row of process 2 is created by
        // this request. The camera of process 2 goes from 2 to 1 in fum_fumigacion.
        Assert.Contains("\tfum_fumigaciondatos\t2\tproducto1\t\t=>\tCiruela roja", log);
        Assert.Contains("\tfum_fumigacion\t2\tcamara\t2\t=>\t1", log);

        // An unknown field gives 400 with the field name in the body. An unknown process gives
        // 404.
        r = await e.Http.PutAsJsonAsync("/api/procesos/2/datos", new { foo = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.Contains("foo", await r.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await e.Http.PutAsJsonAsync("/api/procesos/99/datos", new { producto1 = "x" })).StatusCode);
    }

    [Fact]
    public async Task CeldasDelHistorialSeGuardan()
    {
        long id = await NuevaFila(1, new { eventid = 106 });
        // pesoinyeccion is sent with a comma decimal separator ("12,5") and is expected back as
        // 12.5 in the log list. fecha comes back unchanged as isoDate.
        var r = await e.Http.PutAsJsonAsync($"/api/historial/{id}",
            new { fecha = "2026-08-03T10:25:00", pesoinyeccion = "12,5", equipo = "FX-2|2", concentracion1 = 40 });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var m = await e.Json("/api/procesos/1");
        var med = Fila(m, "mediciones", id)!.Value;
        Assert.Equal("2026-08-03T10:25:00", med.GetProperty("isoDate").GetString());
        Assert.Equal(("FX-2", "Operador", 40), (med.GetProperty("equipo").GetString(), med.GetProperty("analist").GetString(), med.GetProperty("valores")[0].GetInt32()));
        Assert.Equal(12.5m, Fila(m, "log", id)!.Value.GetProperty("pesokg").GetDecimal());
        // The expected old value -555 is what a freshly added row holds in concentracion1 before
        // this update.
        Assert.Contains($"\tfum_historial\t{id}\tconcentracion1\t-555\t=>\t40", File.ReadAllText(e.Auditoria));

        // id_fumigacion cannot be changed through the cell endpoint, so the request is rejected
        // with 400.
        r = await e.Http.PutAsJsonAsync($"/api/historial/{id}", new { id_fumigacion = 2 });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
    }

    [Fact]
    public async Task AgregarFilaVaAlHistorialDelInyector()
    {
        // The row is posted to process 2 but is expected in the eventos of process 1, the process
        // that 2 derives from. With no eventid in the body the row gets event 104, and its analog
        // values all hold 555.
        long id = await NuevaFila(2, new { fecha = "2026-08-03T11:00:00" });
        var ev = Fila(await e.Json("/api/procesos/1"), "eventos", id)!.Value;
        Assert.Equal(104, ev.GetProperty("eventid").GetInt32());
        Assert.All(ev.GetProperty("analogo").EnumerateArray(), a => Assert.Equal(555, a.GetInt32()));
        Assert.Contains($"\tfum_historial\t{id}\tINSERT\t\t=>\tproceso 1 evento 104", File.ReadAllText(e.Auditoria));
        var r = await e.Http.PostAsJsonAsync("/api/procesos/99/historial", new { });
        Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
    }

    [Fact]
    public async Task BorrarFilaAuditaSusValores()
    {
        long id = await NuevaFila(1, new { fecha = "2026-08-03T11:30:00", eventid = 1007 });
        Assert.Equal(HttpStatusCode.OK, (await e.Http.DeleteAsync($"/api/historial/{id}")).StatusCode);
        Assert.Null(Fila(await e.Json("/api/procesos/1"), "log", id));
        // The DELETE audit line carries the deleted row as JSON, starting with its id and
        // id_fumigacion, so the values survive the delete. A second delete of the same id gives
        // 404.
        Assert.Contains($"\tfum_historial\t{id}\tDELETE\t{{\"id\":{id},\"id_fumigacion\":1,", File.ReadAllText(e.Auditoria));
        Assert.Equal(HttpStatusCode.NotFound, (await e.Http.DeleteAsync($"/api/historial/{id}")).StatusCode);
    }
}
