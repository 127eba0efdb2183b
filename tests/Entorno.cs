using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

/// <summary>
/// El stand-in de SQL Server en un puerto libre con el esquema y la planta de ejemplo, y el programa
/// apuntado a él, con su App_Data en una carpeta temporal. Cada clase de pruebas tiene el suyo, así las escrituras no tocan lo que otra lee.
/// </summary>
public sealed class Entorno : IDisposable
{
    readonly ServidorTds sql = new(0, Path.Combine(AppContext.BaseDirectory, "sql", "esquema.sql"),
        Path.Combine(AppContext.BaseDirectory, "sql", "ejemplo.sql"));
    readonly WebApplicationFactory<Program> app;
    public HttpClient Http { get; }
    readonly string raiz = Directory.CreateTempSubdirectory("fum").FullName;
    public string Auditoria => Path.Combine(raiz, "App_Data", "auditoria.log");

    public Entorno()
    {
        app = Programa($"Server=127.0.0.1,{sql.Puerto};Database=Fum;User ID=fum;Password=fum;Encrypt=False")
            .WithWebHostBuilder(b => b.UseContentRoot(raiz));
        Http = app.CreateClient();
    }

    public static WebApplicationFactory<Program> Programa(string cadena) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:Fum", cadena));

    public async Task<JsonElement> Json(string url) => await Http.GetFromJsonAsync<JsonElement>(url);

    public void Dispose() { app.Dispose(); sql.Dispose(); Directory.Delete(raiz, true); }
}
