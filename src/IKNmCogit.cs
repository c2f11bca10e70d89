/*
 * COM-visible interface, with a fixed interface GUID, for the application calls KNmCogit forwards
 * to the server. It takes plain object parameters, which the implementation casts to the object[]
 * arrays that the service contract uses.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmCogitBD
{
    [Guid("1BA99221-C56E-44F5-B54E-5BB4D9413C60")]
    [ComVisible(true)]
    public interface IKNmCogit
    {
        void Set_Appserver(string address, string serviceName);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
