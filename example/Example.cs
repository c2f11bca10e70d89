// Plays the part of the client that loads the library: Example <address> <service> <user> <password> [sql...]
using System;
using System.Linq;
using KNmCogitBD;

class Example
{
    static void Main(string[] args)
    {
        KNmCogit cogit = new KNmCogit();
        cogit.Set_Appserver(args[0], args[1]);
        object dataOut;
        string error;
        // args[2] and args[3] go as the two-item login array, and a nonzero result prints the
        // error text beside it.
        int result = cogit.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
        Console.WriteLine("ProgramLogin: " + result + (result != 0 ? " " + error : ""));
        Console.WriteLine("BuscarFechaServidor: " + cogit.BuscarFechaServidor());
        foreach (string sql in args.Skip(4))
        {
            result = cogit.EjecutarSQL(new object[] { sql }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL " + sql + ": " + result + " " + error);
            // dataOut is expected as an array of rows, each an object[] of column values; the ??
            // turns a null dataOut into an empty loop so that nothing is printed.
            foreach (object[] row in (object[])dataOut ?? new object[0])
                Console.WriteLine("  " + string.Join(" | ", row));
        }
        cogit.Dispose();
    }
}
