/*
 * Reads and writes the MySQL tables behind the EAS devices (eas_equipos), their recorded events
 * (eas_eventos), tags with estado 5, and a few single-row settings tables (parametros, empresa,
 * pos). Every query method gets the calling thread's connection from GetConnection, which creates
 * or reopens it on demand, so no method needs an explicit open step. Writes with bound values go
 * through ExecuteNonQuery, and reads map rows to EasEquipo, EasEvento or EmpresaInfo objects.
 * InitializeTables creates the eas tables and adds two columns, and must run before the methods
 * that use those tables. Dispose closes the connections that every thread has opened.
 */
using MySql.Data.MySqlClient;
using DraveVio.Models;

namespace DraveVio.Services
{
    /// <summary>
    /// Owns one MySqlConnection for each thread that has queried through it, and only Dispose
    /// releases them, so a caller must dispose the service when it is done.
    /// </summary>
    public class DatabaseService : IDisposable
    {
        /// <summary>
        /// Built once in the constructor, so the user and password are read from
        /// ConfigService.Config at that moment, and a later change to the config reaches only a new
        /// instance.
        /// </summary>
        private readonly string _connectionString;
        // One connection per thread: the sync workers and the UI query at the same time.
        private readonly ThreadLocal<MySqlConnection?> _connection = new(trackAllValues: true);

        /// <summary>
        /// Opens nothing. The first query on each thread opens that thread's connection.
        /// </summary>
        public DatabaseService(string mysqlIp)
        {
            // Only the host comes from the caller and the account from config.json; the port and
            // database are fixed. TLS is used whenever the server offers it.
            _connectionString = $"Server={mysqlIp};Port=4000;Database=pos;User={ConfigService.Config.MysqlUser};Password={ConfigService.Config.MysqlPass};SslMode=Preferred;";
        }

        /// <summary>
        /// Uses its own short-lived connection rather than the per-thread one, so a test never
        /// replaces or closes a connection a worker is using. Any exception, such as an unreachable
        /// host or rejected credentials, becomes false.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using var conn = new MySqlConnection(_connectionString);
                conn.Open();
                conn.Close();
                return true;
            }
            catch { return false; }
        }

        private MySqlConnection GetConnection()
        {
            // All methods on a thread share its connection and reopen it when it is closed or
            // broken. MySqlConnection allows only one open data reader at a time, so no other
            // query may run on that thread while a reader from it is still open.
            var conn = _connection.Value;
            // Any state other than Open, including Closed and Broken, replaces the connection.
            if (conn == null || conn.State != System.Data.ConnectionState.Open)
            {
                // Releases the old connection before it is replaced, because the slot holds the
                // only reference to it.
                conn?.Dispose();
                // Stored before Open, so if Open throws, the slot holds the unopened connection.
                // The next call on this thread then sees a state other than Open, disposes it and
                // tries again.
                conn = _connection.Value = new MySqlConnection(_connectionString);
                conn.Open();
            }
            return conn;
        }

        /// <summary>
        /// Every step tolerates an existing schema: the CREATE statements use IF NOT EXISTS and the
        /// ALTERs ignore "Duplicate column". Running it on every start is therefore harmless.
        /// </summary>
        public void InitializeTables()
        {
            ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS eas_equipos (
                    codigo INT AUTO_INCREMENT PRIMARY KEY,
                    nombre VARCHAR(100) NOT NULL,
                    ip VARCHAR(50) NOT NULL,
                    puerto INT DEFAULT 8080,
                    usuario VARCHAR(100) NOT NULL,
                    password VARCHAR(100) NOT NULL,
                    estado INT DEFAULT 1,
                    intervalo_sync INT DEFAULT 10,
                    intervalo_eventos INT DEFAULT 5,
                    dedup_segundos INT DEFAULT 5,
                    ultimo_sync DATETIME NULL,
                    ultimo_evento DATETIME NULL,
                    created_at DATETIME DEFAULT CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
            ");

            ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS eas_eventos (
                    codigo BIGINT AUTO_INCREMENT PRIMARY KEY,
                    equipo_codigo INT NOT NULL,
                    epc VARCHAR(50) NOT NULL,
                    sku VARCHAR(50),
                    response INT DEFAULT 0,
                    timestamp_evento DATETIME NOT NULL,
                    estado INT DEFAULT 0,
                    accion INT DEFAULT 0,
                    nota TEXT,
                    accion_timestamp DATETIME NULL,
                    alerta_id INT DEFAULT 0,
                    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
                    INDEX idx_equipo (equipo_codigo),
                    INDEX idx_alerta (alerta_id),
                    INDEX idx_epc (epc),
                    INDEX idx_timestamp (timestamp_evento),
                    INDEX idx_estado (estado)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
            ");

            // The parametros table must already exist. A missing table raises a MySqlException
            // whose message lacks "Duplicate column", so it is rethrown. The check depends on the
            // server's English message text.
            try { ExecuteNonQuery(@"
                    ALTER TABLE parametros ADD COLUMN eas INT DEFAULT 0;
                "); }
            catch (MySqlException ex) { if (!ex.Message.Contains("Duplicate column")) throw; }

            // Agregar columna dedup_segundos si no existe
            try { ExecuteNonQuery(@"
                    ALTER TABLE eas_equipos ADD COLUMN dedup_segundos INT DEFAULT 5;
                "); }
            catch (MySqlException ex) { if (!ex.Message.Contains("Duplicate column")) throw; }

            // Reached only when each statement succeeded or failed just because its column already
            // existed.
            Console.WriteLine("[DB] Tablas inicializadas correctamente");
        }

        // ===== PARAMETROS =====
        public int GetEasLimit()
        {
            // Any failure gives 0: no row, a NULL value, or a connection error. A caller cannot
            // tell a stored 0 from an error.
            try
            {
                var conn = GetConnection();
                using var cmd = new MySqlCommand("SELECT eas FROM parametros LIMIT 1", conn);
                var result = cmd.ExecuteScalar();
                // For example, eas = 3 returns 3. An empty table makes ExecuteScalar return null,
                // and a NULL column returns DBNull, so both become 0.
                return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
            }
            catch { return 0; }
        }

        // ===== EQUIPOS =====
        public List<EasEquipo> GetEquiposActivos(int limite)
        {
            // Returns only devices with estado 1, in ascending codigo order, with at most limite
            // rows. A limite of 0 gives an empty list.
            var equipos = new List<EasEquipo>();
            var conn = GetConnection();
            using var cmd = new MySqlCommand(@"SELECT * FROM eas_equipos WHERE estado = 1 ORDER BY codigo LIMIT @limite", conn);
            cmd.Parameters.AddWithValue("@limite", limite);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // This mapping is repeated in GetAllEquipos, so a column change must be made in
                // both. A NULL dedup_segundos becomes 5, the same as the column default.
                equipos.Add(new EasEquipo
                {
                    Codigo = reader.GetInt32("codigo"),
                    Nombre = reader.GetString("nombre"),
                    Ip = reader.GetString("ip"),
                    Puerto = reader.GetInt32("puerto"),
                    Usuario = reader.GetString("usuario"),
                    Password = reader.GetString("password"),
                    Estado = reader.GetInt32("estado"),
                    IntervaloSync = reader.GetInt32("intervalo_sync"),
                    IntervaloEventos = reader.GetInt32("intervalo_eventos"),
                    DedupSegundos = reader.IsDBNull(reader.GetOrdinal("dedup_segundos")) ? 5 : reader.GetInt32("dedup_segundos"),
                    UltimoSync = reader.IsDBNull(reader.GetOrdinal("ultimo_sync")) ? null : reader.GetDateTime("ultimo_sync"),
                    UltimoEvento = reader.IsDBNull(reader.GetOrdinal("ultimo_evento")) ? null : reader.GetDateTime("ultimo_evento"),
                    CreatedAt = reader.GetDateTime("created_at")
                });
            }
            return equipos;
        }

        public List<EasEquipo> GetAllEquipos()
        {
            // Excludes only estado 2, so devices with estado 0 or any other value are returned
            // along with the active ones.
            var equipos = new List<EasEquipo>();
            var conn = GetConnection();
            using var cmd = new MySqlCommand(@"SELECT * FROM eas_equipos WHERE estado != 2 ORDER BY codigo", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                equipos.Add(new EasEquipo
                {
                    Codigo = reader.GetInt32("codigo"),
                    Nombre = reader.GetString("nombre"),
                    Ip = reader.GetString("ip"),
                    Puerto = reader.GetInt32("puerto"),
                    Usuario = reader.GetString("usuario"),
                    Password = reader.GetString("password"),
                    Estado = reader.GetInt32("estado"),
                    IntervaloSync = reader.GetInt32("intervalo_sync"),
                    IntervaloEventos = reader.GetInt32("intervalo_eventos"),
                    DedupSegundos = reader.IsDBNull(reader.GetOrdinal("dedup_segundos")) ? 5 : reader.GetInt32("dedup_segundos"),
                    UltimoSync = reader.IsDBNull(reader.GetOrdinal("ultimo_sync")) ? null : reader.GetDateTime("ultimo_sync"),
                    UltimoEvento = reader.IsDBNull(reader.GetOrdinal("ultimo_evento")) ? null : reader.GetDateTime("ultimo_evento"),
                    CreatedAt = reader.GetDateTime("created_at")
                });
            }
            return equipos;
        }

        /// <summary>
        /// Codigo 0 marks a new device and selects INSERT. Any other value selects UPDATE, and an
        /// UPDATE whose codigo matches no row changes nothing and raises no error.
        /// </summary>
        public void SaveEquipo(EasEquipo equipo)
        {
            var conn = GetConnection();
            if (equipo.Codigo == 0)
            {
                using var cmd = new MySqlCommand(@"
                    INSERT INTO eas_equipos (nombre, ip, puerto, usuario, password, estado, intervalo_sync, intervalo_eventos, dedup_segundos)
                    VALUES (@nombre, @ip, @puerto, @usuario, @password, @estado, @intervalo_sync, @intervalo_eventos, @dedup)", conn);
                cmd.Parameters.AddWithValue("@nombre", equipo.Nombre);
                cmd.Parameters.AddWithValue("@ip", equipo.Ip);
                cmd.Parameters.AddWithValue("@puerto", equipo.Puerto);
                cmd.Parameters.AddWithValue("@usuario", equipo.Usuario);
                cmd.Parameters.AddWithValue("@password", equipo.Password);
                cmd.Parameters.AddWithValue("@estado", equipo.Estado);
                cmd.Parameters.AddWithValue("@intervalo_sync", equipo.IntervaloSync);
                cmd.Parameters.AddWithValue("@intervalo_eventos", equipo.IntervaloEventos);
                cmd.Parameters.AddWithValue("@dedup", equipo.DedupSegundos);
                cmd.ExecuteNonQuery();
                // Writes the generated key back, so saving the same object again takes the UPDATE
                // branch. The cast fits because codigo is an INT column.
                equipo.Codigo = (int)cmd.LastInsertedId;
            }
            else
            {
                using var cmd = new MySqlCommand(@"
                    UPDATE eas_equipos SET nombre=@nombre, ip=@ip, puerto=@puerto, usuario=@usuario, 
                    password=@password, estado=@estado, intervalo_sync=@intervalo_sync, 
                    intervalo_eventos=@intervalo_eventos, dedup_segundos=@dedup WHERE codigo=@codigo", conn);
                cmd.Parameters.AddWithValue("@codigo", equipo.Codigo);
                cmd.Parameters.AddWithValue("@nombre", equipo.Nombre);
                cmd.Parameters.AddWithValue("@ip", equipo.Ip);
                cmd.Parameters.AddWithValue("@puerto", equipo.Puerto);
                cmd.Parameters.AddWithValue("@usuario", equipo.Usuario);
                cmd.Parameters.AddWithValue("@password", equipo.Password);
                cmd.Parameters.AddWithValue("@estado", equipo.Estado);
                cmd.Parameters.AddWithValue("@intervalo_sync", equipo.IntervaloSync);
                cmd.Parameters.AddWithValue("@intervalo_eventos", equipo.IntervaloEventos);
                cmd.Parameters.AddWithValue("@dedup", equipo.DedupSegundos);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses the server's NOW(), so ultimo_sync follows the database server's clock, while
        /// UpdateUltimoEvento stores the time the caller supplies.
        /// </summary>
        public void UpdateUltimoSync(int equipoCodigo)
        {
            ExecuteNonQuery("UPDATE eas_equipos SET ultimo_sync = NOW() WHERE codigo = @c", ("@c", equipoCodigo));
        }

        /// <summary>
        /// The DATETIME column keeps no time zone, so the caller's DateTime is stored as its clock
        /// value with its Kind dropped.
        /// </summary>
        public void UpdateUltimoEvento(int equipoCodigo, DateTime timestamp)
        {
            var conn = GetConnection();
            using var cmd = new MySqlCommand("UPDATE eas_equipos SET ultimo_evento = @ts WHERE codigo = @c", conn);
            cmd.Parameters.AddWithValue("@ts", timestamp);
            cmd.Parameters.AddWithValue("@c", equipoCodigo);
            cmd.ExecuteNonQuery();
        }

        // ===== ETIQUETAS EAS (estado=5) =====
        /// <summary>
        /// Obtiene los EPCs de etiquetas con estado=5 (EAS).
        /// </summary>
        public HashSet<string> GetEpcsEstado5()
        {
            // Comparisons ignore case and values are trimmed, so " abc " and "ABC" collapse to one
            // entry, and a later Contains("Abc") is true. Blank EPCs are skipped.
            var epcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var conn = GetConnection();
            using var cmd = new MySqlCommand("SELECT epc FROM etiquetas WHERE estado = 5", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var epc = reader.GetString("epc");
                if (!string.IsNullOrWhiteSpace(epc))
                    epcs.Add(epc.Trim());
            }
            return epcs;
        }

        // ===== EVENTOS =====
        public void InsertEvento(EasEvento evento)
        {
            // New events always start with estado 0. accion, nota and alerta_id take their column
            // defaults, and UpdateEventoAccion and UpdateEventoAlertaId fill them in later.
            var conn = GetConnection();
            using var cmd = new MySqlCommand(@"
                INSERT INTO eas_eventos (equipo_codigo, epc, sku, response, timestamp_evento, estado)
                VALUES (@equipo, @epc, @sku, @response, @ts, 0)", conn);
            cmd.Parameters.AddWithValue("@equipo", evento.EquipoCodigo);
            cmd.Parameters.AddWithValue("@epc", evento.Epc);
            cmd.Parameters.AddWithValue("@sku", evento.Sku);
            cmd.Parameters.AddWithValue("@response", evento.Response);
            cmd.Parameters.AddWithValue("@ts", evento.TimestampEvento);
            cmd.ExecuteNonQuery();
            // Gives the caller the new row key, which UpdateEventoAlertaId and GetAlertaId take as
            // eventoCodigo.
            evento.Codigo = cmd.LastInsertedId;
        }

        /// <summary>
        /// True when at least one event matches the device, the EPC and the timestamp exactly. It
        /// reads only and never inserts.
        /// </summary>
        public bool ExisteEvento(int equipoCodigo, string epc, DateTime timestamp)
        {
            var conn = GetConnection();
            using var cmd = new MySqlCommand(@"
                SELECT COUNT(*) FROM eas_eventos 
                WHERE equipo_codigo=@eq AND epc=@epc AND timestamp_evento=@ts", conn);
            cmd.Parameters.AddWithValue("@eq", equipoCodigo);
            cmd.Parameters.AddWithValue("@epc", epc);
            cmd.Parameters.AddWithValue("@ts", timestamp);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        public List<EasEvento> GetEventos(DateTime? desde = null, DateTime? hasta = null, int? equipoCodigo = null, int limit = 100)
        {
            var eventos = new List<EasEvento>();
            var conn = GetConnection();
            var where = "WHERE ee.estado != 2";
            if (desde != null) where += " AND ee.timestamp_evento >= @desde";
            if (hasta != null) where += " AND ee.timestamp_evento <= @hasta";
            if (equipoCodigo != null) where += " AND ee.equipo_codigo = @equipo";

            // The LEFT JOINs keep an event whose device, tag or article row is missing, and those
            // fields then come back as "" or 0. An EPC that matches several etiquetas rows returns
            // the event once per match, and each copy counts toward the limit.
            using var cmd = new MySqlCommand($@"
                SELECT ee.*, eq.nombre AS puerta_nombre,
                       a.nombre AS articulo_nombre, a.imagen AS articulo_imagen, a.codigo AS articulo_codigo
                FROM eas_eventos ee
                LEFT JOIN eas_equipos eq ON ee.equipo_codigo = eq.codigo
                LEFT JOIN etiquetas et ON ee.epc = et.epc
                LEFT JOIN articulos a ON et.articulo = a.codigo
                {where}
                ORDER BY ee.timestamp_evento DESC
                LIMIT @limit", conn);

            if (desde != null) cmd.Parameters.AddWithValue("@desde", desde);
            if (hasta != null) cmd.Parameters.AddWithValue("@hasta", hasta);
            if (equipoCodigo != null) cmd.Parameters.AddWithValue("@equipo", equipoCodigo);
            cmd.Parameters.AddWithValue("@limit", limit);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The joined columns are aliased, so "codigo" and "created_at" here read the
                // event's own columns, and the article's codigo arrives as articulo_codigo.
                eventos.Add(new EasEvento
                {
                    Codigo = reader.GetInt64("codigo"),
                    EquipoCodigo = reader.GetInt32("equipo_codigo"),
                    Epc = reader.GetString("epc"),
                    Sku = reader.IsDBNull(reader.GetOrdinal("sku")) ? "" : reader.GetString("sku"),
                    Response = reader.GetInt32("response"),
                    TimestampEvento = reader.GetDateTime("timestamp_evento"),
                    Estado = reader.GetInt32("estado"),
                    Accion = reader.GetInt32("accion"),
                    Nota = reader.IsDBNull(reader.GetOrdinal("nota")) ? "" : reader.GetString("nota"),
                    AccionTimestamp = reader.IsDBNull(reader.GetOrdinal("accion_timestamp")) ? null : reader.GetDateTime("accion_timestamp"),
                    AlertaId = reader.IsDBNull(reader.GetOrdinal("alerta_id")) ? 0 : reader.GetInt32("alerta_id"),
                    CreatedAt = reader.GetDateTime("created_at"),
                    PuertaNombre = reader.IsDBNull(reader.GetOrdinal("puerta_nombre")) ? "" : reader.GetString("puerta_nombre"),
                    ArticuloNombre = reader.IsDBNull(reader.GetOrdinal("articulo_nombre")) ? "" : reader.GetString("articulo_nombre"),
                    ArticuloImagen = reader.IsDBNull(reader.GetOrdinal("articulo_imagen")) ? "" : reader.GetString("articulo_imagen"),
                    ArticuloCodigo = reader.IsDBNull(reader.GetOrdinal("articulo_codigo")) ? 0 : reader.GetInt32("articulo_codigo")
                });
            }
            return eventos;
        }

        /// <summary>
        /// Overwrites any earlier action and note, and stamps the change with the server's NOW().
        /// </summary>
        public void UpdateEventoAccion(long eventoCodigo, int accion, string nota)
        {
            ExecuteNonQuery(@"
                UPDATE eas_eventos SET accion=@accion, nota=@nota, accion_timestamp=NOW() 
                WHERE codigo=@codigo",
                ("@accion", accion), ("@nota", nota), ("@codigo", eventoCodigo));
        }

        // ===== EMPRESA =====
        public EmpresaInfo GetEmpresa()
        {
            // No ORDER BY, so if empresa holds several rows, which one is read is up to the
            // server. An empty table returns a new EmpresaInfo with its default values.
            var conn = GetConnection();
            using var cmd = new MySqlCommand("SELECT codigo, nombre, rutafotos, servidor FROM empresa LIMIT 1", conn);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return new EmpresaInfo
                {
                    Codigo = reader.GetInt32("codigo"),
                    Nombre = reader.IsDBNull(reader.GetOrdinal("nombre")) ? "" : reader.GetString("nombre"),
                    RutaFotos = reader.IsDBNull(reader.GetOrdinal("rutafotos")) ? "" : reader.GetString("rutafotos"),
                    Servidor = reader.IsDBNull(reader.GetOrdinal("servidor")) ? "" : reader.GetString("servidor")
                };
            }
            return new EmpresaInfo();
        }

        // ===== PARAMETROS =====
        public string GetCodigoSucursal()
        {
            // No row returns "0". A NULL sucursal gives DBNull, whose ToString is an empty string,
            // so the result is "" rather than "0". Errors also return "0".
            try
            {
                var conn = GetConnection();
                using var cmd = new MySqlCommand("SELECT sucursal FROM pos LIMIT 1", conn);
                var result = cmd.ExecuteScalar();
                return result?.ToString() ?? "0";
            }
            catch { return "0"; }
        }

        /// <summary>
        /// MySQL's UPDATE ... LIMIT 1 changes at most one row. If parametros is empty, nothing is
        /// written and no error is raised.
        /// </summary>
        public void SetEasLimit(int cantidad)
        {
            ExecuteNonQuery("UPDATE parametros SET eas = @cantidad LIMIT 1", ("@cantidad", cantidad));
        }

        /// <summary>
        /// Links an event to an alert, so that UpdateEventoDesdeResolucion can later find it by
        /// alerta_id.
        /// </summary>
        public void UpdateEventoAlertaId(long eventoCodigo, int alertaId)
        {
            ExecuteNonQuery("UPDATE eas_eventos SET alerta_id = @aid WHERE codigo = @codigo",
                ("@aid", alertaId), ("@codigo", eventoCodigo));
        }

        /// <summary>
        /// Applies one resolution to every event linked to alertaId that still has accion 0, so
        /// events that already have an action keep it. Called with alertaId 0, it matches every
        /// event never linked to an alert that also has no action.
        /// </summary>
        public void UpdateEventoDesdeResolucion(int alertaId, int accion, string nota, string resueltoPor)
        {
            ExecuteNonQuery(@"
                UPDATE eas_eventos SET accion=@accion, nota=@nota, accion_timestamp=NOW()
                WHERE alerta_id=@aid AND accion=0",
                ("@accion", accion), ("@nota", nota), ("@aid", alertaId));
        }

        /// <summary>
        /// Returns 0 when no event has this codigo, when alerta_id is NULL, or when the query
        /// fails, which matches the column default for an unlinked event.
        /// </summary>
        public int GetAlertaId(long eventoCodigo)
        {
            try
            {
                var conn = GetConnection();
                using var cmd = new MySqlCommand("SELECT alerta_id FROM eas_eventos WHERE codigo = @c", conn);
                cmd.Parameters.AddWithValue("@c", eventoCodigo);
                var result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Each tuple's name must match a placeholder in sql, including the @. Values go through
        /// AddWithValue, so their parameter type is inferred from the runtime type.
        /// </summary>
        private void ExecuteNonQuery(string sql, params (string, object)[] parameters)
        {
            var conn = GetConnection();
            using var cmd = new MySqlCommand(sql, conn);
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Covers the connections of every thread that has called GetConnection, not only the
        /// calling thread's.
        /// </summary>
        public void Dispose()
        {
            // Values is available only because the ThreadLocal was created with trackAllValues:
            // true. Without that it throws InvalidOperationException.
            foreach (var conn in _connection.Values)
            {
                // A worker thread may still be reading on its own connection; closing it then
                // fails, and that worker's next query fails instead.
                try
                {
                    conn?.Close();
                    conn?.Dispose();
                }
                catch { }
            }
        }
    }
}
