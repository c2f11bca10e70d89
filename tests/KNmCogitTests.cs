/*
 * Every test logs in through KNmCogit and checks the results either through EjecutarSQL or by
 * reading an XML packet back into a DataTable. The constructor puts a DropReply inspector on the
 * server's first endpoint. A test that arms it makes the server do the work and then abort the
 * session, which shows that a lost reply comes back as a COMException carrying the inactivity text
 * and is not sent again. Restart and host.Close test what the client does once its session or the
 * server is gone, and Dispose aborts the host.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;
using AppServer;
using KNmCogitBD;
using Xunit;

/// <summary>
/// Each test opens the stand-in server on a loopback port of its own and drives KNmCogit as the
/// client does. The database is shared, so each test makes tables of its own.
/// </summary>
public class KNmCogitTests : IDisposable
{
    /// <summary>
    /// xUnit builds one class instance per test, and each field initializer takes the next port:
    /// the first instance gets 18731, the next 18732. Interlocked keeps instances built in parallel
    /// from getting the same port.
    /// </summary>
    static int port = 18730;
    readonly string address = "127.0.0.1:" + Interlocked.Increment(ref port);
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the leading "t" keeps the name a
    /// valid unquoted identifier even when the GUID starts with a digit.
    /// </summary>
    readonly string table = "t" + Guid.NewGuid().ToString("N");
    ServiceHost host;
    readonly KNmCogit cogit = new KNmCogit();
    readonly DropReply drop = new DropReply();
    /// <summary>
    /// The asserts use Contains against this exact text, so it must match the message KNmCogit puts
    /// in the COMException.
    /// </summary>
    const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

    public KNmCogitTests()
    {
        // The inspector can only be added once Start has opened the host and built its
        // dispatchers, and Set_Appserver comes last so the client points at a server that is
        // already listening.
        host = AppServerService.Start(address, "KNmCogit");
        ((ChannelDispatcher)host.ChannelDispatchers[0]).Endpoints[0].DispatchRuntime.MessageInspectors.Add(drop);
        cogit.Set_Appserver(address, "KNmCogit");
    }

    /// <summary>Once armed, drops the session after the server has done the work, instead of replying.</summary>
    class DropReply : IDispatchMessageInspector
    {
        /// <summary>
        /// This is a one-shot switch: BeforeSendReply clears it before aborting, so only the next
        /// reply is lost.
        /// </summary>
        public bool Armed;

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // WCF hands this return value back to BeforeSendReply as correlationState for the same
            // request, which is how that method finds the session channel to abort.
            return OperationContext.Current.Channel;
        }

        /// <summary>
        /// This runs after the operation has executed, so an armed drop loses only the reply and
        /// the server-side change stays made.
        /// </summary>
        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            if (Armed)
            {
                Armed = false;
                ((ICommunicationObject)correlationState).Abort();
            }
        }
    }

    public void Dispose()
    {
        // Abort tears down the host at once instead of waiting for open client sessions to close.
        host.Abort();
    }

    int Login(string user, out object dataOut, out string error)
    {
        // The server only checks that the first item is a non-empty string, so the password is
        // never looked at.
        return cogit.ProgramLogin(new object[] { user, "secret" }, out dataOut, out error);
    }

    void Login()
    {
        object dataOut;
        string error;
        Assert.Equal(0, Login("ana", out dataOut, out error));
    }

    object[] Sql(string sql, params object[] values)
    {
        // The SQL text goes first and the values follow, so Sql("... WHERE id > ?", 0L) sends
        // {"... WHERE id > ?", 0L}, and a nonzero result fails the test right here.
        object[] dataIn = new object[values.Length + 1];
        dataIn[0] = sql;
        values.CopyTo(dataIn, 1);
        object dataOut;
        string error;
        Assert.Equal(0, cogit.EjecutarSQL(dataIn, out dataOut, out error));
        return (object[])dataOut;
    }

    void MakeTable()
    {
        Sql("CREATE TABLE " + table + " (id INTEGER, name TEXT)");
        // The values are longs because SQLite reads INTEGER columns back as Int64, which is what
        // lets the later comparisons against 1L and 2L hold.
        Sql("INSERT INTO " + table + " VALUES (?, ?), (?, ?)", 1L, "uno", 2L, "dos");
    }

    static DataTable Packet(object packet)
    {
        DataSet data = new DataSet();
        // GetXml writes no schema, so ReadXml infers every column as a string, and the tests
        // therefore compare packet values with strings.
        data.ReadXml(new StringReader((string)packet));
        return data.Tables[0];
    }

    [Fact]
    public void ProgramLoginAcceptsAUserAndRefusesAnEmptyOne()
    {
        object dataOut;
        string error;
        Assert.Equal(0, Login("ana", out dataOut, out error));
        Assert.Equal(new object[] { "ana" }, dataOut);
        // An empty user must give result 1 together with a non-empty error text.
        Assert.Equal(1, Login("", out dataOut, out error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void EjecutarSQLCreatesInsertsAndSelects()
    {
        Login();
        MakeTable();
        object[] rows = Sql("SELECT id, name FROM " + table + " WHERE id > ? ORDER BY id", 0L);
        Assert.Equal(new object[] { 1L, "uno" }, rows[0]);
        Assert.Equal(new object[] { 2L, "dos" }, rows[1]);

        // The reply is lost after the INSERT ran: it is not sent again.
        drop.Armed = true;
        Assert.Contains(Inactivity, Assert.Throws<COMException>(() => Sql("INSERT INTO " + table + " VALUES (3, 'tres')")).Message);
        // The session was aborted, so the client must point at the server again and log in again.
        // Three rows means the two from MakeTable plus the dropped INSERT, which ran exactly once.
        cogit.Set_Appserver(address, "KNmCogit");
        Login();
        Assert.Equal(3, Sql("SELECT * FROM " + table).Length);
    }

    [Fact]
    public void AS_GetRecordsReturnsRowsAndSendsAScalarParamsWrapped()
    {
        Login();
        MakeTable();
        object paramsIn = DBNull.Value, owner = null;
        int recsOut;
        // With DBNull params and no command text, the test expects the whole table: two rows, with
        // recsOut agreeing.
        Assert.Equal(2, Packet(cogit.AS_GetRecords(table, -1, out recsOut, 0, null, ref paramsIn, ref owner)).Rows.Count);
        Assert.Equal(2, recsOut);

        paramsIn = 2L;
        // The server binds its ? from an object[], so the scalar 2L has to reach it as a one-item
        // array to match row 2 only.
        DataTable rows = Packet(cogit.AS_GetRecords(table, -1, out recsOut, 0, "SELECT name FROM " + table + " WHERE id = ?", ref paramsIn, ref owner));
        Assert.Equal(1, recsOut);
        Assert.Equal("dos", rows.Rows[0]["name"]);
        // Afterwards the ref params must read as an empty string.
        Assert.Equal("", paramsIn);
    }

    [Fact]
    public void AS_ApplyUpdatesInsertsTheDeltaRows()
    {
        Login();
        Sql("CREATE TABLE " + table + " (id INTEGER, name TEXT)");
        DataSet delta = new DataSet();
        DataTable rows = delta.Tables.Add("row");
        // Columns added without a type are strings, so "7" is sent as text. INTEGER affinity in
        // SQLite stores it as the number 7, which is why 7L comes back.
        rows.Columns.Add("id");
        rows.Columns.Add("name");
        rows.Rows.Add("7", "siete");
        object owner = null;
        int errors;
        // The server returns a null error string when every row goes in, and the client is
        // expected to hand that back as DBNull.Value with a count of 0.
        Assert.Equal(DBNull.Value, cogit.AS_ApplyUpdates(table, delta.GetXml(), -1, out errors, ref owner));
        Assert.Equal(0, errors);
        Assert.Equal(new object[] { 7L, "siete" }, Sql("SELECT id, name FROM " + table)[0]);

        // The reply is lost after the delta was applied: it is not applied again.
        drop.Armed = true;
        Assert.Contains(Inactivity, Assert.Throws<COMException>(() => cogit.AS_ApplyUpdates(table, delta.GetXml(), -1, out errors, ref owner)).Message);
        cogit.Set_Appserver(address, "KNmCogit");
        Login();
        // Two rows means the first apply plus the dropped one, each inserted once.
        Assert.Equal(2, Sql("SELECT * FROM " + table).Length);
    }

    [Fact]
    public void AS_DataRequestProviderNamesParamsAndRowRequestAnswerForTheTable()
    {
        Login();
        MakeTable();
        // The server runs the text with the remaining items as parameters and takes the first
        // column of the first row, which for id 2 is "dos".
        Assert.Equal("dos", cogit.AS_DataRequest(table, new object[] { "SELECT name FROM " + table + " WHERE id = ?", 2L }));
        // Other tests' tables share the database, so the packet is filtered down to this table's
        // name, and it must match exactly once.
        Assert.Single(Packet(cogit.AS_GetProviderNames()).Select("name = '" + table + "'"));
        object owner = null;
        DataTable columns = Packet(cogit.AS_GetParams(table, ref owner));
        Assert.Equal(new[] { "id", "name" }, new[] { columns.Rows[0]["name"], columns.Rows[1]["name"] });
        // In a new table rowids start at 1 and follow insert order, so rowid 1 is the "uno" row.
        Assert.Equal("uno", Packet(cogit.AS_RowRequest(table, 1L, 0, ref owner)).Rows[0]["name"]);
    }

    [Fact]
    public void AS_ExecuteRunsTheCommand()
    {
        Login();
        MakeTable();
        object paramsIn = 1L, owner = null;
        cogit.AS_Execute(table, "DELETE FROM " + table + " WHERE id = ?", ref paramsIn, ref owner);
        // OwnerData receives the count of affected rows from ExecuteNonQuery: 1 row deleted, which
        // leaves one.
        Assert.Equal(1, owner);
        Assert.Single(Sql("SELECT * FROM " + table));
    }

    [Fact]
    public void GenericReturnsUserCompanyAndItems()
    {
        Login();
        cogit.AsignaEmpresa(new object[] { "ACME" });
        object dataOut;
        // The server echoes user and company before the items and returns the item count: 2 items
        // give {"ana", "ACME", "a", 5}.
        Assert.Equal(2, cogit.Generic(new object[] { "a", 5 }, out dataOut));
        Assert.Equal(new object[] { "ana", "ACME", "a", 5 }, dataOut);
    }

    [Fact]
    public void BuscarFechaServidorIsNow()
    {
        Login();
        // The server reads the clock on the same machine, so a minute either way leaves room for a
        // slow call.
        Assert.InRange(cogit.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void BuscarPathProgramaArregloAndGenerarRMT()
    {
        Login();
        object paths;
        cogit.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "", "A", "ana", out paths);
        // The server puts the files in its own assembly folder, so only the file names are
        // compared.
        Assert.Equal(new[] { "NM001.exe", "NM002.exe" }, Array.ConvertAll((object[])paths, p => Path.GetFileName((string)p)));
        Assert.Equal(3, cogit.GenerarRMT(new object[] { 1, 2, 3 }));
    }

    [Fact]
    public void ActualizarSalidasReachesTheServer()
    {
        Login();
        // There is no assert: the test passes as long as the call reaches the server without
        // throwing.
        cogit.ActualizarSalidas("NM001");
    }

    [Fact]
    public void DisposeClosesTheChannel()
    {
        Login();
        cogit.Dispose();
        Assert.Throws<COMException>(() => cogit.BuscarFechaServidor());
    }

    [Fact]
    public void AServiceFaultKeepsItsMessage()
    {
        Login();
        object dataOut;
        string error;
        Assert.Equal(1, cogit.EjecutarSQL(new object[] { "SELECT FROM nowhere" }, out dataOut, out error));
        Assert.NotEmpty(error);
        object paramsIn = "", owner = null;
        string message = Assert.Throws<COMException>(() => cogit.AS_Execute(table, "SELECT FROM nowhere", ref paramsIn, ref owner)).Message;
        // The same bad SQL goes through two paths, and the error text must survive both. Removing
        // "\r" keeps a difference in line endings from failing the test.
        Assert.Equal(error.Replace("\r", ""), message.Replace("\r", ""));
    }

    void Restart()
    {
        host.Close();
        // The database is a static field of the server class in this process, so the tables
        // survive a restart. The new host has no DropReply, so drop does nothing after this.
        host = AppServerService.Start(address, "KNmCogit");
    }

    [Fact]
    public void RetriedCallsReconnectAndLogInAgain()
    {
        Login();
        MakeTable();
        object dataOut, paramsIn = DBNull.Value, owner = null;
        Restart();
        int recsOut;
        cogit.AS_GetRecords(table, -1, out recsOut, 0, "", ref paramsIn, ref owner);
        Assert.Equal(2, recsOut);
        cogit.Generic(DBNull.Value, out dataOut);
        // Each session keeps its own user, so "ana" coming back first shows that the retried calls
        // logged in again on the new session.
        Assert.Equal("ana", ((object[])dataOut)[0]);
    }

    [Fact]
    public void CallsThatDoNotRetryReportTheServerGone()
    {
        Login();
        KNmCogit other = new KNmCogit();
        other.Set_Appserver(address, "KNmCogit");
        object dataOut;
        string error;
        Assert.Equal(0, other.ProgramLogin(new object[] { "eva", "secret" }, out dataOut, out error));
        host.Close();
        // With the host closed and not restarted, this call must fail with the inactivity text.
        Assert.Contains(Inactivity, Assert.Throws<COMException>(() => cogit.BuscarFechaServidor()).Message);
        Assert.Equal(0, other.ProgramLogin(new object[] { "ana", "secret" }, out dataOut, out error));
        // Here the test expects ProgramLogin to return 0 while reporting the failure through
        // dataOut 0 and a non-empty error.
        Assert.Equal(0, dataOut);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void InputShapes()
    {
        Login();
        object dataOut;
        Assert.Equal(1, cogit.Generic(DBNull.Value, out dataOut));
        // DBNull counts as one item that arrives as "", after user and the company, which is still
        // unset here.
        Assert.Equal("", ((object[])dataOut)[2]);
        Assert.Throws<InvalidCastException>(() => cogit.Generic("x", out dataOut));
        // A plain string as input throws InvalidCastException directly from Generic, while
        // BuscarPathProgramaArreglo comes back as a COMException whose message names that
        // exception type.
        Assert.Contains("System.InvalidCastException", Assert.Throws<COMException>(() => cogit.BuscarPathProgramaArreglo("x", "", "", "", out dataOut)).Message);
    }
}
