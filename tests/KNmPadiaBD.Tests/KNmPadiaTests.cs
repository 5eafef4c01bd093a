/*
 * Tests KNmPadia end to end over real sockets, with a fresh AppServerHost for each test, so its
 * in-memory database starts with just the empty salidas, programas and rmt tables. The constructor
 * only points the bridge at the server. A test that needs a session calls LogIn, and Sql both sets
 * up rows and checks them through EjecutarSQL. Restart brings up a fresh server on the same port,
 * which drops the session and all data, so tests can check how the bridge handles a lost
 * connection.
 */
namespace KNmPadiaBD.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using AppServer;
    using Midas;
    using Xunit;

    /// <summary>
    /// Each test starts the stand-in application server on a free port and joins KNmPadia to it as the
    /// COM client does: Set_Appserver("localhost", port), ProgramLogin, then calls through IKNmPadia and
    /// IAppServer.
    /// </summary>
    public class KNmPadiaTests : IDisposable
    {
        // Fields
        private readonly string port;
        private readonly KNmPadia bridge = new KNmPadia();
        private readonly IKNmPadia padia;
        private readonly IAppServer appServer;
        private AppServerHost server;
        private object ownerData;

        // Methods
        public KNmPadiaTests()
        {
            // Port 0 lets the system pick a free port, and the probe is stopped at once so the
            // server can bind that number itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            this.server = new AppServerHost(int.Parse(this.port));
            this.server.Start();
            this.padia = this.bridge;
            this.appServer = this.bridge;
            // No login happens here, so calls that need a session fail until a test calls LogIn;
            // CallBeforeLoginIsACOMExceptionWithTheServiceText relies on this.
            this.padia.Set_Appserver("localhost", this.port);
        }

        /// <summary>
        /// The bridge is disposed first so it closes its channel while the server is still up.
        /// Tests that already disposed it get a second Dispose here, which must not throw.
        /// </summary>
        public void Dispose()
        {
            this.bridge.Dispose();
            this.server.Stop();
        }

        [Fact]
        public void ConnectAndLogIn()
        {
            object dataOut;
            string error;
            Assert.Equal(0, this.padia.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, dataOut);
            Assert.Equal("", error);
        }

        [Fact]
        public void RejectedLoginReturnsOneWithTheServiceText()
        {
            object dataOut;
            string error;
            // The service refuses the login when either the user or the clave is empty, and it
            // leaves the session without a user.
            Assert.Equal(1, this.padia.ProgramLogin(new object[] { "ana", "" }, out dataOut, out error));
            Assert.Equal("Usuario y clave son obligatorios", error);
            Assert.Empty((object[])dataOut);
        }

        [Fact]
        public void CallBeforeLoginIsACOMExceptionWithTheServiceText()
        {
            // The FaultException that the service throws for a missing session reaches the COM
            // caller as a COMException with the same text.
            COMException exception = Assert.Throws<COMException>(() => this.padia.BuscarFechaServidor());
            Assert.Equal("Sesión no iniciada", exception.Message);
        }

        [Fact]
        public void AsignaEmpresaSetsTheSessionCompany()
        {
            this.LogIn();
            this.padia.AsignaEmpresa(new object[] { "07" });
            object dataOut;
            // Generic puts the session's user and company ahead of the items it was given, so an
            // empty array shows just those two.
            this.padia.Generic(new object[0], out dataOut);
            Assert.Equal(new object[] { "ana", "07" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidorReturnsTheServerDate()
        {
            this.LogIn();
            Assert.InRange(this.padia.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void GenericSendsItsArrayAndADBNullAsOneEmptyString()
        {
            this.LogIn();
            object dataOut;
            Assert.Equal(2, this.padia.Generic(new object[] { "a", 5 }, out dataOut));
            // The result is the number of items sent, 2. The company is null because this session
            // never called AsignaEmpresa.
            Assert.Equal(new object[] { "ana", null, "a", 5 }, dataOut);
            // DBNull, the empty VARIANT, reaches the service as a one-item array holding an empty
            // string, hence the count of 1 and a single trailing "".
            Assert.Equal(1, this.padia.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "ana", null, "" }, dataOut);
        }

        [Fact]
        public void EjecutarSQLRunsStatementsWithParametersAndReportsErrors()
        {
            this.LogIn();
            this.Sql("CREATE TABLE clientes (codigo, nombre)");
            // Values after the SQL text bind as @p1 to @p4. A statement that returns no columns
            // answers with { rows affected }, so two VALUES tuples give { 2 }.
            Assert.Equal(new object[] { 2 }, this.Sql("INSERT INTO clientes VALUES (@p1, @p2), (@p3, @p4)", 1, "Ana", 2, "Luis"));
            // The columns have no declared type, so SQLite stores 2 as an integer and reads it
            // back as a long, 2L.
            Assert.Equal(new object[] { new object[] { 2L, "Luis" } }, this.Sql("SELECT codigo, nombre FROM clientes WHERE codigo = @p1", 2));
            // A reply above the binding's default 64 KB limit.
            Assert.Equal(70000, ((string)((object[])this.Sql("SELECT printf('%.*c', 70000, 'x')")[0])[0]).Length);
            object dataOut;
            string error;
            // A SQL error is reported rather than thrown: the result is 1 and SQLite's message
            // comes back in error.
            Assert.Equal(1, this.padia.EjecutarSQL(new object[] { "SELECT * FROM nada" }, out dataOut, out error));
            Assert.Contains("no such table: nada", error);
            Assert.Empty((object[])dataOut);
        }

        [Fact]
        public void BuscarPathProgramaArregloReturnsEachProgramPath()
        {
            this.LogIn();
            this.Sql("INSERT INTO programas VALUES (@p1, @p2)", "NOM", "/bin/nomina");
            object dataOut;
            this.padia.BuscarPathProgramaArreglo(new object[] { "NOM", "XYZ" }, "-e 01", "A", "ana", out dataOut);
            // A known code gives its ruta, a space and pStParams. An unknown code gives "" in its
            // slot, which keeps the output aligned with the input.
            Assert.Equal(new object[] { "/bin/nomina -e 01", "" }, dataOut);
        }

        [Fact]
        public void ActualizarSalidasRecordsTheExit()
        {
            this.LogIn();
            this.padia.ActualizarSalidas("NOM");
            Assert.Equal(new object[] { new object[] { "NOM", "ana" } }, this.Sql("SELECT programa, usuario FROM salidas"));
        }

        [Fact]
        public void GenerarRMTStoresTheCompanyAndData()
        {
            this.LogIn();
            this.padia.AsignaEmpresa(new object[] { "07" });
            // GenerarRMT returns the number of rows now in rmt, so the second call gives 2. Each
            // call stores its items joined with "|", so { a, b } becomes "a|b".
            Assert.Equal(1, this.padia.GenerarRMT(new object[] { "a", "b" }));
            Assert.Equal(2, this.padia.GenerarRMT(new object[] { "c" }));
            Assert.Equal(new object[] { "07", "a|b" }, this.Sql("SELECT empresa, datos FROM rmt")[0]);
        }

        [Fact]
        public void ProviderNamesAndTheParamsLastGivenWithASingleValueWrapped()
        {
            this.LogIn();
            // Provider names are the database's tables in name order. Only the three created at
            // Start exist, because each test has its own server.
            Assert.Equal(new object[] { "programas", "rmt", "salidas" }, this.appServer.AS_GetProviderNames());
            Assert.Empty((object[])this.appServer.AS_GetParams("salidas", ref this.ownerData));
            int recsOut;
            object parameters = 5;
            // The single value 5 is bound as @p1 and recorded as { 5 }, while the ref argument
            // comes back as an empty string.
            this.appServer.AS_GetRecords("salidas", -1, out recsOut, 0, "SELECT * FROM salidas WHERE programa = @p1", ref parameters, ref this.ownerData);
            Assert.Equal("", parameters);
            Assert.Equal(new object[] { 5 }, this.appServer.AS_GetParams("salidas", ref this.ownerData));
        }

        [Fact]
        public void ReadRecordsRowsAndData()
        {
            this.LogIn();
            this.Sql("INSERT INTO programas VALUES ('A', 'a'), ('B', 'b'), ('C', 'c')");
            int recsOut;
            object parameters = DBNull.Value;
            // A Count of 2 cuts the three rows to the first two, and a null CommandText reads the
            // whole provider table.
            object records = this.appServer.AS_GetRecords("programas", 2, out recsOut, 0, null, ref parameters, ref this.ownerData);
            Assert.Equal(new object[] { new object[] { "A", "a" }, new object[] { "B", "b" } }, records);
            Assert.Equal(2, recsOut);
            Assert.Equal("", parameters);
            Assert.Equal(new object[] { "" }, this.appServer.AS_GetParams("programas", ref this.ownerData));
            // AS_RowRequest returns the row whose first column, read as text, equals the key.
            Assert.Equal(new object[] { "B", "b" }, this.appServer.AS_RowRequest("programas", "B", 0, ref this.ownerData));
            Assert.Equal(new object[] { "programas", 1, 2 }, this.appServer.AS_DataRequest("programas", new object[] { 1, 2 }));
            Assert.Equal(new object[] { "programas", "" }, this.appServer.AS_DataRequest("programas", DBNull.Value));
        }

        [Fact]
        public void WriteWithApplyUpdatesAndExecute()
        {
            this.LogIn();
            int errorCount;
            object delta = new object[] { new object[] { "A", "a" }, new object[] { "B", "b" } };
            // When every insert succeeds the service returns null, which reaches the COM caller as
            // DBNull.
            Assert.Equal(DBNull.Value, this.appServer.AS_ApplyUpdates("programas", delta, 0, out errorCount, ref this.ownerData));
            Assert.Equal(0, errorCount);
            object parameters = new object[] { "A" };
            this.appServer.AS_Execute("programas", "DELETE FROM programas WHERE codigo = @p1", ref parameters, ref this.ownerData);
            Assert.Equal(new object[] { new object[] { "B" } }, this.Sql("SELECT codigo FROM programas"));
            // Each failing row of the delta adds one message, so a missing table gives two errors
            // for two rows.
            object errors = this.appServer.AS_ApplyUpdates("nada", delta, 0, out errorCount, ref this.ownerData);
            Assert.Equal(2, errorCount);
            Assert.Contains("no such table: nada", (string)((object[])errors)[0]);
        }

        [Fact]
        public void AfterALostConnectionReadsAndSqlLogInAgainButActualizarSalidasDoesNotRetry()
        {
            this.LogIn();
            this.Restart();
            // ActualizarSalidas is not retried after the connection is lost, so its row is never
            // written; the empty read below confirms this.
            COMException exception = Assert.Throws<COMException>(() => this.padia.ActualizarSalidas("NOM"));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", exception.Message);
            int recsOut;
            object parameters = DBNull.Value;
            // This read succeeds on the new server, which only serves a logged-in session, so the
            // bridge logged in again before retrying it.
            Assert.Empty((object[])this.appServer.AS_GetRecords("salidas", -1, out recsOut, 0, "", ref parameters, ref this.ownerData));
            this.Restart();
            Assert.Equal(new object[] { new object[] { 1L } }, this.Sql("SELECT 1"));
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            this.LogIn();
            this.bridge.Dispose();
            Assert.Throws<COMException>(() => this.padia.BuscarFechaServidor());
        }

        [Fact]
        public void DisposeAbortsAFaultedChannel()
        {
            this.LogIn();
            this.Restart();
            Assert.Throws<COMException>(() => this.padia.ActualizarSalidas("NOM"));
            // The first call on the dropped connection fails with the channel still open; the second faults it.
            Assert.Throws<COMException>(() => this.padia.ActualizarSalidas("NOM"));
            // Dispose must not throw on the channel that the second failed call left faulted.
            this.bridge.Dispose();
        }

        [Fact]
        public void DisposeAbortsAnOpenChannelWhoseConnectionIsLost()
        {
            this.LogIn();
            this.Restart();
            Assert.Throws<COMException>(() => this.padia.ActualizarSalidas("NOM"));
            this.bridge.Dispose();
        }

        private void LogIn()
        {
            object dataOut;
            string error;
            this.padia.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error);
        }

        private object[] Sql(string sql, params object[] values)
        {
            object[] dataIn = new object[values.Length + 1];
            dataIn[0] = sql;
            values.CopyTo(dataIn, 1);
            object dataOut;
            string error;
            Assert.Equal(0, this.padia.EjecutarSQL(dataIn, out dataOut, out error));
            return (object[])dataOut;
        }

        /// <summary>
        /// Stops the stand-in, dropping the session, and starts a new one on the same port.
        /// </summary>
        private void Restart()
        {
            // Stop closes every session socket and the database. Start sets ReuseAddress, so the
            // new host can bind the same port right away, with fresh empty tables.
            this.server.Stop();
            this.server = new AppServerHost(int.Parse(this.port));
            this.server.Start();
        }
    }
}
