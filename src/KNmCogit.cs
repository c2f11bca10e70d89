/*
 * Exposes a remote application server to COM clients. KNmCogit implements Midas.IAppServer and
 * IKNmCogit by passing each call to a WCF channel for a session-required contract, and turns COM
 * variants such as DBNull or single values into the object[] arrays that contract expects.
 * Set_Appserver must run first to create the channel, and ProgramLogin next. Both record their
 * arguments, which the private InicializaServer replays to build a fresh channel and session. On a
 * CommunicationException, every AS_ method except AS_Execute, and also EjecutarSQL, reconnects and
 * repeats the call once. The other methods only turn failures into COMException text, and Dispose
 * closes or aborts the channel.
 */
using Microsoft.Win32;
using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Security;

using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmCogitBD.ServiceReference;
using System.Net.Security;
using KactusDiscovery;


namespace KNmCogitBD
{
    /// <summary>
    /// COM-visible wrapper that forwards each call to a WCF channel. Some transport failures are
    /// retried once after rebuilding the channel and logging in again, and every failure reaches the
    /// COM caller as a COMException.
    /// </summary>
    [Guid("33E436CB-7307-42FD-8A92-C7668E0A472F")]
    [ProgId("KNmCogitBD.KNmCogit")]
    [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    public class KNmCogit : Midas.IAppServer, KNmCogitBD.IKNmCogit, IDisposable
    {
        /// <summary>
        /// Text placed right after the exception's type name when a timeout, or a communication
        /// error in a method that does not retry, becomes a COMException.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Null until Set_Appserver runs, and replaced on every reconnect. Each method reads the
        /// field at call time, so a repeat after InicializaServer goes over the new channel.
        /// </summary>
        IAppServerService com;

        /// <summary>
        /// Input of the latest ProgramLogin call. It is stored before the service is called, so
        /// InicializaServer repeats that exact login on a new channel.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Together with g_Txterror, receives the outputs of the replayed login. Only g_Txterror is
        /// read, as the message of the COMException thrown when that login returns 1.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// The server's address and the service's name, kept so InicializaServer can rebuild the
        /// channel with the same arguments.
        /// </summary>
        string g_address;
        string g_serviceName;

        /// <summary>
        /// COM activation through the ProgId needs this public parameterless constructor. No
        /// channel exists yet, so a forwarding call made before Set_Appserver hits a
        /// NullReferenceException on com inside its try, and the general handler turns it into a
        /// COMException.
        /// </summary>
        public KNmCogit()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the stored address and service name, then replays the last
        /// login, because a new channel opens a new session. A login result of 1 stops the retry
        /// with a COMException carrying the server's error text. A login that itself hits a
        /// communication error or timeout makes ProgramLogin return 0, so the caller still repeats
        /// its call on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_address, g_serviceName);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }
        /// <summary>
        /// Replaces com, aborting the previous channel, which may already be broken, so Dispose
        /// reaches the only channel left.
        /// </summary>
        public void Set_Appserver(string address, string serviceName)
        {
            // The arguments are saved before the old channel is touched, so they hold the latest
            // request even if building the new channel throws.
            g_address = address;
            g_serviceName = serviceName;
            if (com != null)
                ((IClientChannel)com).Abort();
            // The cast to IClientChannel, here and in Dispose, relies on Channel being a WCF
            // client channel.
            com = new ServiceWrapper<IAppServerService>(address, serviceName).Channel;
        }
        private void OnChannelFaulted(Object sender, EventArgs e)
        {
        }

        #region IAppServer Members
        /// <summary>
        /// On a communication error, this reconnects and retries exactly once. An exception from the
        /// retry is not caught here and reaches COM unwrapped. A timeout is not retried, because the
        /// server may already have applied the delta.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so it is caught first, and a
            // server-reported fault becomes a COMException instead of a retry. TimeoutException is
            // not a CommunicationException, so it reaches its own handler.
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // DBNull.Value is marshalled to COM as a VT_NULL variant, whereas a null reference
                // would arrive as VT_EMPTY.
                if (result == null)
                    return System.DBNull.Value;
                else
                    return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // If the replayed login returns 1, InicializaServer throws a COMException and the
                // update is not sent a second time.
                this.InicializaServer();
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return System.DBNull.Value;
                else
                    return result;
            }
            catch (TimeoutException ex)
            {
                // A timeout gives "System.TimeoutException" followed directly by the Message text,
                // with no separator.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other exception, such as the one raised when no channel exists yet, is
                // reported as its full type name followed directly by its message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Arguments are prepared before the call. A null CommandText becomes an empty string.
        /// Params becomes an object[]: an array is passed through, DBNull first becomes "", and any
        /// single value is wrapped. For example, Params = DBNull gives par = [""], and Params = 7
        /// gives par = [7]. Unlike the other methods, a timeout is also retried once after
        /// reconnecting.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            if (Params is System.DBNull)
                Params = "";

            object[] par;
            if (Params is object[])
                par = (object[])Params;
            else
            {
                par = new object[1];
                par[0] = Params;
            }

            try
            {
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref par, ref OwnerData);
                // Params is reset to an empty string after a successful call, so the caller never
                // gets back the array the server returns through par.
                Params = "";
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref par, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref par, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Any Data that is not DBNull is cast to object[] before the try, so a value that is not
        /// an array raises InvalidCastException without becoming a COMException. DBNull becomes the
        /// one-element array [""].
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] par;
            if (!(Data is System.DBNull))
                par = (object[])Data;
            else
            {
                par = new object[1];
                par[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, par);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, par);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same error handling as AS_DataRequest, with no input to prepare: faults carry the
        /// server's message, a communication error causes one reconnect and repeat, and a timeout
        /// does not.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row is passed to the service as it arrives, without the DBNull or array conversion done
        /// in AS_GetRecords and AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// The only AS_ method with no reconnect. A communication error is reported like a timeout,
        /// as the type name followed by Message. Params and OwnerData pass between the caller and
        /// the service untouched by this wrapper.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region Mis funciones

        /// <summary>
        /// p_data_in must be an object[]. A cast failure lands in the general handler and becomes a
        /// COMException. A communication error or timeout is not thrown: p_data_out is set to the
        /// boxed integer 0, p_txtError to the exception message, and 0 is returned.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so even a failed login becomes the one InicializaServer
                // replays.
                g_data_in = p_data_in;
                object[] pDataOut;

                int resul = com.ProgramLogin((object[])p_data_in, out pDataOut, out p_txtError);

                p_data_out = pDataOut;
                return resul;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input becomes [""]. Any other value must be an object[], and that cast runs
        /// before the try, so a mismatch raises InvalidCastException outside these handlers. No
        /// reconnect is attempted.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] par;
            if (!(pDataIN is System.DBNull))
                par = (object[])pDataIN;
            else
            {
                par = new object[1];
                par[0] = "";
            }
            try
            {

                object[] poDataOut;
                int resul = com.Generic(par, out poDataOut);
                pDataOUT = poDataOut;
                return resul;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// This and the methods after it separate the type name from the text with two spaces, for
        /// example "System.TimeoutException" followed by two spaces and then Message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {

            try
            {
                com.ActualizarSalidas(pStCodProg);

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast of pArrPrograma is inside the try, so an argument that is not an array becomes
        /// a COMException starting with "System.InvalidCastException". pDataOUT receives the
        /// service's array only on success.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] poDataOut;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out poDataOut);
                pDataOUT = poDataOut;

            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer unchanged. pDataIN is cast inside the try, so DBNull or a
        /// single value fails with a COMException instead of being converted as in Generic.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Same conversion and error rules as GenerarRMT, with no result.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retried once after reconnecting on a communication error. pDataIN must still be an
        /// object[] for the repeated cast. A timeout is not retried, because the server may already
        /// have run the statement.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pData;
                int resul = com.EjecutarSQL((object[])pDataIN, out pData, out pStError);
                pDataOUT = pData;
                return resul;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // If the replayed login returns 1, the statement is not run again, and the login's
                // error text is thrown as a COMException.
                this.InicializaServer();

                object[] pData;
                int resul = com.EjecutarSQL((object[])pDataIN, out pData, out pStError);
                pDataOUT = pData;
                return resul;
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Calling Close on a faulted WCF channel throws, so a faulted channel is aborted and any
        /// other one is closed normally. Does nothing if Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }
    }
}
