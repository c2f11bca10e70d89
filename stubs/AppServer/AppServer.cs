// Stand-in for the application server, which cannot be had: it serves the project's contract
// over NetTcpBinding from one in-memory SQLite database. Usage: AppServer <address> <service>
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using KNmCogitBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    // Mono sends a FaultException's own message only with IncludeExceptionDetailInFaults.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerService
    {
        static readonly SqliteConnection db = Open();
        string user;
        object company;

        static SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            return connection;
        }

        public static ServiceHost Start(string address, string service)
        {
            ServiceHost host = new ServiceHost(typeof(AppServerService));
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None),
                "net.tcp://" + address + "/" + service);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            ServiceHost host = Start(args[0], args[1]);
            Console.WriteLine("Listening on net.tcp://" + args[0] + "/" + args[1] + "; Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>Runs on the shared connection under its lock; an SQL error becomes a fault.</summary>
        static T Sql<T>(string sql, object[] values, Func<SqliteCommand, T> run)
        {
            lock (db)
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    foreach (object value in values ?? new object[0])
                        command.Parameters.Add(new SqliteParameter { Value = value });
                    try
                    {
                        return run(command);
                    }
                    catch (SqliteException ex)
                    {
                        throw new FaultException(ex.Message);
                    }
                }
            }
        }

        /// <summary>The rows, at most count of them (count &lt; 0: all), in a table of a DataSet.</summary>
        static DataTable Rows(SqliteCommand command, int count)
        {
            DataTable table = new DataSet().Tables.Add("row");
            using (IDataReader reader = command.ExecuteReader())
                table.Load(reader);
            while (count >= 0 && table.Rows.Count > count)
                table.Rows.RemoveAt(count);
            return table;
        }

        static string Packet(string sql, object[] values)
        {
            return Sql(sql, values, c => Rows(c, -1)).DataSet.GetXml();
        }

        static string Quoted(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            DataSet delta = new DataSet();
            delta.ReadXml(new StringReader((string)Delta));
            string errors = null;
            ErrorCount = 0;
            foreach (DataTable table in delta.Tables)
            {
                string[] columns = table.Columns.Cast<DataColumn>().Select(c => Quoted(c.ColumnName)).ToArray();
                string insert = "INSERT INTO " + Quoted(ProviderName) + " (" + string.Join(", ", columns) + ") VALUES ("
                    + string.Join(", ", columns.Select(c => "?")) + ")";
                foreach (DataRow row in table.Rows)
                    try
                    {
                        Sql(insert, row.ItemArray, c => c.ExecuteNonQuery());
                    }
                    catch (FaultException ex)
                    {
                        ErrorCount++;
                        errors += ex.Message + Environment.NewLine;
                    }
            }
            return errors;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] values = Params.Length == 1 && "".Equals(Params[0]) ? null : Params;
            DataTable rows = Sql(CommandText == "" ? "SELECT * FROM " + Quoted(ProviderName) : CommandText, values, c => Rows(c, Count));
            RecsOut = rows.Rows.Count;
            return rows.DataSet.GetXml();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            object value = Sql((string)Data[0], Data.Skip(1).ToArray(), c => c.ExecuteScalar());
            return value is DBNull ? null : value;
        }

        public object AS_GetProviderNames()
        {
            return Packet("SELECT name FROM sqlite_master WHERE type = 'table'", null);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Packet("PRAGMA table_info(" + Quoted(ProviderName) + ")", null);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Packet("SELECT * FROM " + Quoted(ProviderName) + " WHERE rowid = ?", new[] { Row });
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            OwnerData = Sql(CommandText, Params == null || "".Equals(Params) ? null : new[] { Params }, c => c.ExecuteNonQuery());
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "No user was given";
                return 1;
            }
            user = (string)pDataIN[0];
            pDataOUT = new object[] { user };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Console.WriteLine("ActualizarSalidas " + pStCodProg + " by " + user);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            string folder = Path.GetDirectoryName(typeof(AppServerService).Assembly.Location);
            pDataOUT = pArrPrograma.Select(code => (object)Path.Combine(folder, code + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Console.WriteLine("GenerarRMT " + string.Join(", ", pDataIN) + " by " + user);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pStError = "";
            try
            {
                pDataOUT = Sql((string)pDataIN[0], pDataIN.Skip(1).ToArray(), c => Rows(c, -1)).Rows.Cast<DataRow>()
                    .Select(row => (object)row.ItemArray.Select(v => v is DBNull ? null : v).ToArray()).ToArray();
                return 0;
            }
            catch (FaultException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
