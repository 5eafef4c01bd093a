/*
 * Drives one KNmPadia bridge through a whole session against the server named by the first two
 * arguments, printing each result. It logs in with the next two, picks company 01 and reads the
 * server date. It then creates and fills clientes with EjecutarSQL, and lists providers, adds a
 * row and reads the table through the AS_ calls. Every call after ProgramLogin needs the session
 * that the login opens, so a refused login ends the run.
 */
namespace Example
{
    using System;
    using KNmPadiaBD;
    using Midas;

    /// <summary>
    /// Does the COM client's part: creates KNmPadia and calls it through IKNmPadia and IAppServer, with
    /// DBNull for an empty VARIANT and object arrays for VARIANT arrays.
    /// Run: dotnet run --project example -- HOST PORT USUARIO CLAVE
    /// </summary>
    public static class Program
    {
        // Methods
        public static void Main(string[] args)
        {
            using (KNmPadia bridge = new KNmPadia())
            {
                // Both interfaces are the same bridge object, so the login made through padia also
                // serves the AS_ calls made through appServer.
                IKNmPadia padia = bridge;
                IAppServer appServer = bridge;
                padia.Set_Appserver(args[0], args[1]);
                Console.WriteLine("Set_Appserver: " + args[0] + ":" + args[1]);
                object dataOut;
                string error;
                int login = padia.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
                Console.WriteLine("ProgramLogin: " + login + " " + Show(dataOut) + " " + error);
                // Returning here still disposes the bridge when the using block exits, but the
                // final "Dispose: done" line is not printed.
                if (login != 0)
                {
                    return;
                }
                padia.AsignaEmpresa(new object[] { "01" });
                Console.WriteLine("AsignaEmpresa: 01");
                Console.WriteLine("BuscarFechaServidor: " + padia.BuscarFechaServidor());
                padia.EjecutarSQL(new object[] { "CREATE TABLE clientes (codigo, nombre)" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL create: " + Show(dataOut) + error);
                padia.EjecutarSQL(new object[] { "INSERT INTO clientes VALUES (@p1, @p2), (@p3, @p4)", 1, "Ana", 2, "Luis" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL insert: " + Show(dataOut) + error);
                padia.EjecutarSQL(new object[] { "SELECT codigo, nombre FROM clientes ORDER BY codigo" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL select: " + Show(dataOut) + error);
                Console.WriteLine("AS_GetProviderNames: " + Show(appServer.AS_GetProviderNames()));
                int errorCount;
                object ownerData = null;
                object result = appServer.AS_ApplyUpdates("clientes", new object[] { new object[] { 3, "Marta" } }, 0, out errorCount, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + errorCount + " errors, " + Show(result));
                int recsOut;
                object parameters = DBNull.Value;
                // A Count of -1 sets no row limit, and a null CommandText reads the whole clientes
                // table.
                result = appServer.AS_GetRecords("clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " " + Show(result));
            }
            Console.WriteLine("Dispose: done");
        }

        /// <summary>
        /// Formats a reply for printing and recurses into nested object arrays, so the select reply
        /// prints as {{1, Ana}, {2, Luis}}; null and DBNull both print as an empty string.
        /// </summary>
        private static string Show(object value)
        {
            object[] items = value as object[];
            return items == null ? Convert.ToString(value) : "{" + string.Join(", ", Array.ConvertAll(items, Show)) + "}";
        }
    }
}
