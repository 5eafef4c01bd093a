/*
 * Exposes a remote WCF service to COM clients through KNmPadia, which forwards each IKNmPadia and
 * IAppServer call to the operation of the same name on an IKNmPadiaWCF channel. Set_Appserver
 * saves the host and port and builds the channel, and ProgramLogin must come next; the login keeps
 * its input payload so the connection can be rebuilt. Most calls turn service faults and other
 * errors into COMException. On a CommunicationException or TimeoutException, several of them call
 * InicializaServer, which rebuilds the channel and logs in again with the saved data, and then
 * retry the call once. Dispose closes or aborts the channel when the client is done.
 */
namespace KNmPadiaBD
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using Midas;

    /// <summary>
    /// AutoDual publishes every public member of the class to COM as a dual interface, including
    /// the IAppServer methods; late-bound clients create the object through its ProgId.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), Guid("F2F661E1-9F0B-46A4-BD6C-8BAAEA2F8E07"), ComVisible(true), ProgId("KNmPadiaBD.KNmPadia")]
    public class KNmPadia : IKNmPadia, IAppServer, IDisposable
    {
        // Fields
        private ServiceReference.IKNmPadiaWCF channel;
        /// <summary>
        /// Holds the login payload from the last ProgramLogin call, which InicializaServer replays
        /// when a call reconnects.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        /// <summary>
        /// Holds the error text of a reconnect login, which becomes the COMException message when
        /// that login returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Holds the endpoint saved by Set_Appserver, so InicializaServer can rebuild the channel
        /// with the same host and port.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// Replaces the exception message when a timeout or connection failure is not retried; it
        /// is placed after the exception type name, joined directly or with two spaces depending on
        /// the method.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        // Methods
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch must stay first;
            // otherwise service-side faults would be treated as lost connections and would trigger
            // a reconnect and retry.
            try
            {
                object data = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    // A null result is returned as DBNull.Value, so the COM caller receives a null
                    // variant rather than an empty one.
                    return DBNull.Value;
                }
                return data;
            }
            catch (FaultException exception)
            {
                // The service's fault message becomes the COMException text unchanged, with no
                // type name added.
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // On a connection failure the channel is rebuilt and the user logged in again
                // before a single retry; if the retry also fails, its exception is not caught here
                // and reaches the caller unwrapped.
                this.InicializaServer();
                object data = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    return DBNull.Value;
                }
                return data;
            }
            catch (TimeoutException)
            {
                // In this method, timeouts get the same one-time reconnect and retry as connection
                // failures.
                this.InicializaServer();
                object data = this.channel.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    return DBNull.Value;
                }
                return data;
            }
            catch (Exception exception)
            {
                // The type name is prefixed with no separator: an InvalidCastException with
                // message "X" becomes "System.InvalidCastExceptionX".
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataIn;
            // Data must be DBNull or an object array. DBNull is replaced by a one-element array
            // holding an empty string. The cast runs before the try, so any other type raises
            // InvalidCastException rather than COMException.
            if (!(Data is DBNull))
            {
                dataIn = (object[])Data;
            }
            else
            {
                dataIn = new object[] { "" };
            }
            try
            {
                return this.channel.AS_DataRequest(ProviderName, dataIn);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // Only connection failures are retried here, once, after InicializaServer; a
                // timeout is reported with the fixed inactivity message instead.
                this.InicializaServer();
                return this.channel.AS_DataRequest(ProviderName, dataIn);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.channel.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // No failure is retried in this method; a connection failure is reported with the
                // exception's own message and no type name.
                throw new COMException(exception.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // Connection failures are retried once after InicializaServer, but timeouts are
                // not.
                this.InicializaServer();
                return this.channel.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return this.channel.AS_GetProviderNames();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_GetProviderNames();
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The WCF call needs a string, so a null CommandText becomes empty text.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull Params becomes an empty string, which the next line then wraps.
            if (Params is DBNull)
            {
                Params = "";
            }
            // The contract takes an object array. An array is passed through and any other value
            // is wrapped in a one-element array, so DBNull ends up as { "" } and an int 5 as { 5
            // }.
            object[] parameters = Params as object[] ?? new object[] { Params };
            try
            {
                object data = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);
                // On success Params is always reset to an empty string, and the parameters the
                // service returns are not copied back to the caller.
                Params = "";
                return data;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // Both connection failures and timeouts reconnect and retry once, reusing the same
                // parameters array.
                this.InicializaServer();
                object data = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);
                Params = "";
                return data;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object data = this.channel.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);
                Params = "";
                return data;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return this.channel.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.channel.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // These non-provider calls never reconnect. Connection failures and timeouts both
                // become a COMException holding the type name, two spaces and the inactivity
                // message.
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // pDataIN must be an object array. The cast runs inside the try, so any other type
                // is raised as a COMException whose text names InvalidCastException.
                this.channel.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataOut;
                // The out array is copied into the COM out parameter only after the call returns;
                // on any exception the method throws instead.
                this.channel.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.channel.BuscarFechaServidor();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            int result;
            try
            {
                object[] dataOut;
                // Unlike the other non-provider calls, EjecutarSQL reconnects and retries once on
                // both connection failures and timeouts.
                result = this.channel.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
                // The retry's result falls through to the return after the catch blocks; if the
                // retry fails, its exception propagates unwrapped.
                this.InicializaServer();
                object[] dataOut;
                result = this.channel.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object[] dataOut;
                result = this.channel.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
            return result;
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return this.channel.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataIn;
            // As in AS_DataRequest, DBNull becomes { "" }. A non-array value fails the cast
            // outside the try and raises InvalidCastException.
            if (pDataIN is DBNull)
            {
                dataIn = new object[] { "" };
            }
            else
            {
                dataIn = (object[])pDataIN;
            }
            try
            {
                object[] dataOut;
                int result = this.channel.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // Generic does not reconnect; both connection failures and timeouts are reported
                // as the type name joined directly to the inactivity message.
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Set_Appserver must have been called first so the saved endpoint is set. A login result
        /// of 1 is treated as failure and raised with its error text.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_host, this.g_port);
            // ProgramLogin turns connection and timeout failures into a return of 1, so a
            // reconnect that cannot reach the server ends here as a COMException carrying that
            // failure's message. A service fault during this login is thrown directly by
            // ProgramLogin.
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1)
            {
                throw new COMException(this.g_Txterror);
            }
        }

        /// <summary>
        /// Must follow Set_Appserver, because channel is only assigned there. The payload is saved
        /// before the call so a later reconnect can reuse it.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                this.g_data_in = p_data_in;
                object[] dataOut;
                // p_data_in must be an object array; otherwise the cast throws
                // InvalidCastException, which the last catch rethrows as a COMException with only
                // its message.
                int result = this.channel.ProgramLogin((object[])p_data_in, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return result;
            }
            catch (FaultException exception)
            {
                // Caught before CommunicationException, its base class, so a service fault is
                // thrown rather than returned as 1.
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // Connection and timeout failures are reported through the return values, with 1
                // and the message, instead of being thrown.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 1;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.Message);
            }
        }

        public void Set_Appserver(string host, string port)
        {
            // Host and port are saved before the channel is replaced, so InicializaServer
            // reconnects to the endpoint given here.
            this.g_host = host;
            this.g_port = port;
            // The previous channel is aborted, not closed: after a lost connection Close would fail.
            if (this.channel != null)
            {
                ((IClientChannel)this.channel).Abort();
            }
            // Each call creates a new channel from KactusDiscovery.ServiceWrapper. Because the
            // contract requires a session, that channel has its own session, and InicializaServer
            // follows this with ProgramLogin using the saved payload.
            this.channel = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmPadiaWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            // channel is still null if Set_Appserver was never called, and then there is nothing
            // to release.
            if (this.channel != null)
            {
                // A faulted channel must be aborted, because calling Close on it throws; so must an
                // open one whose connection is lost, which Close finds out.
                if (((IClientChannel)this.channel).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)this.channel).Abort();
                }
                else
                {
                    try
                    {
                        ((IClientChannel)this.channel).Close();
                    }
                    catch (CommunicationException)
                    {
                        ((IClientChannel)this.channel).Abort();
                    }
                }
            }
        }
    }
}
