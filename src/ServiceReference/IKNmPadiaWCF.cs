/*
 * Defines the WCF service contract that the client channel is built from. Each operation is a
 * request-reply call with explicit Action and ReplyAction URIs under the contract namespace, and
 * KNmPadia calls each one under the same name.
 */
namespace KNmPadiaBD.ServiceReference
{
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;

    /// <summary>
    /// SessionMode.Required makes WCF reject a binding without sessions and ties all calls on one
    /// channel to one session; a channel rebuilt by Set_Appserver opens a new one.
    /// </summary>
    [ServiceContract(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmPadiaWCF", SessionMode=SessionMode.Required), GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface IKNmPadiaWCF
    {
        /// <summary>
        /// ServiceKnownType(typeof(object[])) lets the serializer accept arrays where a parameter
        /// or result is declared as object; without it, an array placed in such a value fails to
        /// serialize.
        /// </summary>
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmPadiaWCF/AS_ApplyUpdatesResponse"), ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        /// <summary>
        /// Params is an object array here, though the COM-facing method takes an object, so
        /// KNmPadia wraps non-array values before calling.
        /// </summary>
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmPadiaWCF/AS_GetRecordsResponse")]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmPadiaWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmPadiaWCF/AS_GetProviderNamesResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetProviderNames();
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_GetParams", ReplyAction="http://kactus/IKNmPadiaWCF/AS_GetParamsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmPadiaWCF/AS_RowRequestResponse")]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/AS_Execute", ReplyAction="http://kactus/IKNmPadiaWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        /// <summary>
        /// Login reports failure through its int result and pStError; KNmPadia treats a result of 1
        /// as failure.
        /// </summary>
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/ProgramLogin", ReplyAction="http://kactus/IKNmPadiaWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/Generic", ReplyAction="http://kactus/IKNmPadiaWCF/GenericResponse")]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        /// <summary>
        /// Operations without object-typed parameters or results carry no ServiceKnownType.
        /// </summary>
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmPadiaWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmPadiaWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmPadiaWCF/BuscarPathProgramaArregloResponse"), ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmPadiaWCF/GenerarRMT", ReplyAction="http://kactus/IKNmPadiaWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmPadiaWCF/AsignaEmpresaResponse"), ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        /// <summary>
        /// Like ProgramLogin, returns an int together with an output array and an error string,
        /// which KNmPadia copies into its COM out parameters.
        /// </summary>
        [OperationContract(Action="http://kactus/IKNmPadiaWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmPadiaWCF/EjecutarSQLResponse"), ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
