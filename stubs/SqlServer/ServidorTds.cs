// STAND-IN de SQL Server, no es parte del programa: SQL Server no se puede tener en estas máquinas.
// Escucha TDS en 127.0.0.1 para que el Microsoft.Data.SqlClient real se conecte, y ejecuta el SQL que
// recibe sobre una base SQLite en memoria (Microsoft.Data.Sqlite). Solo lo que el programa usa:
// pre-login, login, lote SQL, sp_executesql con los parámetros que manda Dapper, resultados,
// filas afectadas y errores.
// Uso: dotnet run --project stubs/SqlServer -- [--port N] archivo.sql ...
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

public sealed class ServidorTds : IDisposable
{
    static readonly byte[] Colacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly SqliteConnection base_ = new("Data Source=:memory:");
    readonly TcpListener escucha;

    public int Puerto => ((IPEndPoint)escucha.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        int puerto = 1433;
        var archivos = new List<string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--port") puerto = int.Parse(args[++i]); else archivos.Add(args[i]);
        using var s = new ServidorTds(puerto, archivos.ToArray());
        Console.WriteLine($"Stand-in de SQL Server en 127.0.0.1:{s.Puerto} ({string.Join(", ", archivos)})");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Carga los .sql y empieza a escuchar; puerto 0 toma uno libre.</summary>
    public ServidorTds(int puerto, params string[] archivosSql)
    {
        base_.Open();
        foreach (var f in archivosSql)
        {
            using var cmd = base_.CreateCommand();
            cmd.CommandText = ASqlite(File.ReadAllText(f));
            cmd.ExecuteNonQuery();
        }
        escucha = new TcpListener(IPAddress.Loopback, puerto);
        escucha.Start();
        _ = Task.Run(Aceptar);
    }

    public void Dispose() { escucha.Stop(); base_.Dispose(); }

    async Task Aceptar()
    {
        while (true)
        {
            TcpClient c;
            try { c = await escucha.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => Atender(c));
        }
    }

    // Solo lo que a SQLite le falta del T-SQL que llega.
    static string ASqlite(string sql) => Regex.Replace(
        Regex.Replace(Regex.Replace(sql, @"\bisnull\(", "ifnull(", RegexOptions.IgnoreCase),
            @"\bscope_identity\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase),
        @"\bbigint\s+identity\s*\(\s*1\s*,\s*1\s*\)\s+primary\s+key", "integer primary key", RegexOptions.IgnoreCase);

    void Atender(TcpClient c)
    {
        using var _ = c;
        var red = c.GetStream();
        try
        {
            while (true)
            {
                var (tipo, msj) = LeerMensaje(red);
                if (msj is null) return;
                var r = new MemoryStream();
                var w = new BinaryWriter(r, Encoding.Unicode);
                if (tipo == 0x12) // PRELOGIN: solo ENCRYPTION = 0x02 (no se cifra)
                    w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                else if (tipo == 0x10) // LOGIN7: se acepta cualquier usuario
                {
                    w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Colacion); w.Write((byte)0);
                    var nombre = Encoding.Unicode.GetBytes("stand-in");
                    w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + nombre.Length + 4));
                    w.Write((byte)1); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    w.Write((byte)(nombre.Length / 2)); w.Write(nombre); w.Write(new byte[] { 16, 0, 0, 0 });
                    Done(w, 0, 0);
                }
                else if (tipo == 0x01) // lote SQL
                {
                    int h = BinaryPrimitives.ReadInt32LittleEndian(msj);
                    Ejecutar(w, Encoding.Unicode.GetString(msj, h, msj.Length - h), new());
                }
                else if (tipo == 0x03) // RPC: sp_executesql
                {
                    var lr = new BinaryReader(new MemoryStream(msj), Encoding.Unicode);
                    lr.ReadBytes(lr.ReadInt32() - 4);
                    lr.ReadBytes(6); // FF FF 0A 00 y las opciones
                    var pars = new List<(string, object?)>();
                    while (lr.BaseStream.Position < lr.BaseStream.Length)
                    {
                        string n = Encoding.Unicode.GetString(lr.ReadBytes(lr.ReadByte() * 2));
                        lr.ReadByte();
                        pars.Add((n, LeerValor(lr)));
                    }
                    // Whatever procedure the RPC names, the first parameter is run as the SQL text
                    // and the second is skipped. For sp_executesql the second parameter holds the
                    // parameter declarations. SQL Server instead runs the named procedure and uses
                    // those declarations to type the values.
                    Ejecutar(w, (string)pars[0].Item2!, pars.Skip(2).ToList());
                }
                else Done(w, 0, 0);
                w.Flush();
                Enviar(red, r.ToArray());
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    static (byte, byte[]?) LeerMensaje(NetworkStream red)
    {
        var msj = new MemoryStream();
        var cab = new byte[8];
        byte tipo, estado;
        do
        {
            if (!LeerTodo(red, cab)) return (0, null);
            tipo = cab[0]; estado = cab[1];
            var cuerpo = new byte[BinaryPrimitives.ReadUInt16BigEndian(cab.AsSpan(2)) - 8];
            if (!LeerTodo(red, cuerpo)) return (0, null);
            msj.Write(cuerpo);
        } while ((estado & 0x01) == 0);
        return (tipo, msj.ToArray());
    }

    static bool LeerTodo(NetworkStream red, byte[] b)
    {
        for (int n = 0, k; n < b.Length; n += k)
            if ((k = red.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    static void Enviar(NetworkStream red, byte[] datos)
    {
        byte id = 1;
        for (int i = 0; i == 0 || i < datos.Length; i += 4088)
        {
            int n = Math.Min(4088, datos.Length - i);
            var cab = new byte[] { 0x04, (byte)(i + n >= datos.Length ? 1 : 0), 0, 0, 0, 0, id++, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(cab.AsSpan(2), (ushort)(n + 8));
            red.Write(cab);
            red.Write(datos, i, n);
        }
    }

    static object? LeerValor(BinaryReader lr)
    {
        byte tipo = lr.ReadByte();
        switch (tipo)
        {
            case 0x26: // INTN
            {
                lr.ReadByte();
                int n = lr.ReadByte();
                var b = lr.ReadBytes(n);
                return n switch { 0 => null, 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            }
            case 0x6C: // NUMERICN
            {
                lr.ReadByte(); lr.ReadByte();
                byte escala = lr.ReadByte();
                int n = lr.ReadByte();
                if (n == 0) return null;
                bool positivo = lr.ReadByte() == 1;
                var b = lr.ReadBytes(n - 1).Concat(new byte[16]).Take(16).ToArray();
                var d = new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), !positivo, escala);
                return (double)d; // SQLite guarda los decimales como reales
            }
            case 0xE7: // NVARCHAR (PLP si el largo máximo es FFFF)
            {
                int max = lr.ReadUInt16();
                lr.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    int n = lr.ReadUInt16();
                    return n == 0xFFFF ? null : Encoding.Unicode.GetString(lr.ReadBytes(n));
                }
                if (lr.ReadUInt64() == ulong.MaxValue) return null;
                var t = new MemoryStream();
                for (int n; (n = lr.ReadInt32()) != 0;) t.Write(lr.ReadBytes(n));
                return Encoding.Unicode.GetString(t.ToArray());
            }
            default: throw new NotSupportedException($"Tipo TDS 0x{tipo:X2} no soportado por el stand-in");
        }
    }

    void Ejecutar(BinaryWriter w, string sql, List<(string, object?)> pars)
    {
        var resultados = new List<(string[] cols, List<object?[]> filas)>();
        int afectadas;
        try
        {
            // One lock and one SQLite connection serve every client, so batches run one at a time
            // on a single shared database, whatever database the login names. SQL Server runs
            // separate sessions concurrently.
            lock (base_)
            {
                using var cmd = base_.CreateCommand();
                cmd.CommandText = ASqlite(sql);
                foreach (var (n, v) in pars) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
                using var rd = cmd.ExecuteReader();
                do
                {
                    if (rd.FieldCount == 0) continue;
                    var cols = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToArray();
                    var filas = new List<object?[]>();
                    while (rd.Read())
                        filas.Add(Enumerable.Range(0, rd.FieldCount).Select(i => rd.IsDBNull(i) ? null : rd.GetValue(i)).ToArray());
                    resultados.Add((cols, filas));
                } while (rd.NextResult());
                afectadas = Math.Max(rd.RecordsAffected, 0);
            }
        }
        catch (SqliteException ex)
        {
            var msg = Encoding.Unicode.GetBytes(ex.Message);
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length + 1 + 1 + 4));
            // Every SQLite error is sent as error number 50000, state 1, severity 16, carrying the
            // SQLite message. SQL Server sends the number and severity of the actual error.
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)(msg.Length / 2)); w.Write(msg); w.Write((byte)0); w.Write((byte)0); w.Write(0);
            Done(w, 0x02, 0);
            return;
        }
        if (resultados.Count == 0) Done(w, 0x10, afectadas);
        for (int k = 0; k < resultados.Count; k++)
        {
            var (cols, filas) = resultados[k];
            // Tipo de cada columna según sus valores: entero, real (también si se mezclan) o texto.
            var tipos = Enumerable.Range(0, cols.Length).Select(i =>
            {
                var vals = filas.Select(f => f[i]).Where(v => v is not null).ToList();
                // A column with only nulls, or in a result with no rows, goes out as
                // nvarchar(max). SQL Server sends each column's declared type, whatever values it
                // holds.
                return vals.Count == 0 || vals.Any(v => v is string) ? 'T' : vals.Any(v => v is double) ? 'R' : 'I';
            }).ToArray();
            w.Write((byte)0x81); w.Write((ushort)cols.Length);
            for (int i = 0; i < cols.Length; i++)
            {
                w.Write(0); w.Write((ushort)1);
                if (tipos[i] == 'I') w.Write(new byte[] { 0x26, 8 });
                else if (tipos[i] == 'R') w.Write(new byte[] { 0x6D, 8 });
                else { w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Colacion); }
                var nombre = cols[i].Length > 128 ? cols[i][..128] : cols[i];
                w.Write((byte)nombre.Length); w.Write(Encoding.Unicode.GetBytes(nombre));
            }
            foreach (var f in filas)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < cols.Length; i++)
                {
                    var v = f[i];
                    if (tipos[i] == 'T')
                    {
                        if (v is null) { w.Write(ulong.MaxValue); continue; }
                        var b = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!);
                        w.Write((ulong)b.Length);
                        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                        w.Write(0);
                    }
                    else if (v is null) w.Write((byte)0);
                    else { w.Write((byte)8); if (tipos[i] == 'I') w.Write(Convert.ToInt64(v)); else w.Write(Convert.ToDouble(v)); }
                }
            }
            Done(w, k < resultados.Count - 1 ? 0x11 : 0x10, filas.Count);
        }
    }

    static void Done(BinaryWriter w, int estado, long filas)
    {
        w.Write((byte)0xFD); w.Write((ushort)estado); w.Write((ushort)0); w.Write(filas);
    }
}
