// Stand-in for the application server's service: one instance per connection (the WCF session), holding
// the login (usuario) and the company (empresa); every answer is computed from the request, the session
// and the server's SQLite database.
namespace AppServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.ServiceModel;
    using KNmPadiaBD.ServiceReference;
    using Microsoft.Data.Sqlite;

    public class KNmPadiaService : IKNmPadiaWCF
    {
        // Fields
        private readonly SqliteConnection database;
        /// <summary>
        /// The Params last given to AS_Execute or AS_GetRecords, by provider.
        /// </summary>
        private readonly Dictionary<string, object> parametros = new Dictionary<string, object>();
        private string usuario;
        private object empresa;

        // Methods
        public KNmPadiaService(SqliteConnection database)
        {
            this.database = database;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            this.CheckSession();
            List<object> errores = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                string[] names = new string[row.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    names[i] = "@p" + (i + 1);
                }
                try
                {
                    this.Run("INSERT INTO " + Quote(ProviderName) + " VALUES (" + string.Join(", ", names) + ")", row);
                }
                catch (SqliteException exception)
                {
                    errores.Add(exception.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            this.CheckSession();
            this.parametros[ProviderName] = Params;
            object[] rows = this.Run(CommandText == "" ? "SELECT * FROM " + Quote(ProviderName) : CommandText, Params);
            if (Count >= 0 && rows.Length > Count)
            {
                Array.Resize(ref rows, Count);
            }
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            this.CheckSession();
            List<object> data = new List<object> { ProviderName };
            data.AddRange(Data);
            return data.ToArray();
        }

        public object AS_GetProviderNames()
        {
            this.CheckSession();
            object[] rows = this.Run("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0]);
            return Array.ConvertAll(rows, row => ((object[])row)[0]);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            this.CheckSession();
            object value;
            return this.parametros.TryGetValue(ProviderName, out value) ? value : new object[0];
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            this.CheckSession();
            string key = Convert.ToString(Row, CultureInfo.InvariantCulture);
            foreach (object[] row in this.Run("SELECT * FROM " + Quote(ProviderName), new object[0]))
            {
                if (Convert.ToString(row[0], CultureInfo.InvariantCulture) == key)
                {
                    return row;
                }
            }
            return null;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            this.CheckSession();
            this.parametros[ProviderName] = Params;
            this.Run(CommandText, Params as object[] ?? new object[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuario = pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            string clave = pDataIN.Length > 1 ? Convert.ToString(pDataIN[1]) : "";
            if (usuario == "" || clave == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            this.usuario = usuario;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            this.CheckSession();
            List<object> data = new List<object> { this.usuario, this.empresa };
            data.AddRange(pDataIN);
            pDataOUT = data.ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            this.CheckSession();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.CheckSession();
            this.Run("INSERT INTO salidas (programa, usuario, fecha) VALUES (@p1, @p2, @p3)", new object[] { pStCodProg, this.usuario, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            this.CheckSession();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                object[] rows = this.Run("SELECT ruta FROM programas WHERE codigo = @p1", new object[] { pArrPrograma[i] });
                pDataOUT[i] = rows.Length == 0 ? "" : ((object[])rows[0])[0] + " " + pStParams;
            }
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.CheckSession();
            this.Run("INSERT INTO rmt (empresa, datos) VALUES (@p1, @p2)", new object[] { this.empresa, string.Join("|", pDataIN) });
            return Convert.ToInt32(((object[])this.Run("SELECT COUNT(*) FROM rmt", new object[0])[0])[0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.CheckSession();
            this.empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            this.CheckSession();
            try
            {
                pDataOUT = this.Run((string)pDataIN[0], new ArraySegment<object>(pDataIN, 1, pDataIN.Length - 1));
                pStError = "";
                return 0;
            }
            catch (SqliteException exception)
            {
                pDataOUT = new object[0];
                pStError = exception.Message;
                return 1;
            }
        }

        private void CheckSession()
        {
            if (this.usuario == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        /// <summary>
        /// Runs sql with values bound as @p1, @p2, ...: the rows (object[] each, null for NULL) when it
        /// returns columns, else { rows affected }.
        /// </summary>
        private object[] Run(string sql, IList<object> values)
        {
            lock (this.database)
            {
                using (SqliteCommand command = this.database.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Count; i++)
                    {
                        command.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        List<object> rows = new List<object>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(Array.ConvertAll(row, value => value is DBNull ? null : value));
                        }
                        return reader.FieldCount == 0 ? new object[] { reader.RecordsAffected } : rows.ToArray();
                    }
                }
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
