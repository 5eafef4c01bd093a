/*
 * Declares the COM-visible contract, under a fixed interface GUID, for the operations that
 * KNmPadia forwards to the remote service: endpoint setup, login, generic calls, server date, SQL
 * execution and related requests.
 */
namespace KNmPadiaBD
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("0803BB06-F153-4FB7-A4DF-2B9B17D13789"), ComVisible(true)]
    public interface IKNmPadia
    {
        void Set_Appserver(string host, string port);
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
