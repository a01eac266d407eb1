using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;
using AppServerBridge.ServiceReference;

namespace AppServerBridge
{
    /// <summary>
    /// Interfaz para comunicacion COM del Appserver
    /// </summary>
    [Guid("6DECA2B2-30FE-414B-9B20-6EA586D28B02")]
    [ComVisible(true)]
    public interface IComAppServer
    {
        /// <summary>
        /// Se debe ejecutar una vez para parametrizar la comunicacion con la capa de datos
        /// </summary>
        /// <param name="valueA">Nombre de servidor de aplicaciones</param>
        /// <param name="valueB">Nombre del endpoint del servicio ofrecido por el servidor de aplicaciones</param>
        void Set_Appserver(string valueA, string valueB);

        /// <summary>
        /// Procesamiento de petición de login al sistema KM
        /// </summary>
        /// <param name="p_data_in">Datos entrada</param>
        /// <param name="p_data_out">Datos de salida</param>
        /// <param name="p_txtError">Mensaje de error</param>
        /// <returns>entero, diferente de cero para error</returns>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        /// <summary>
        /// Metodo genérico para peticiones de operaciones arbitrarias
        /// </summary>
        /// <param name="pDataIN">arreglos de datos de entrada, el primero define el comando</param>
        /// <param name="pDataOUT">arreglo de salida</param>
        int Generic(object pDataIN, out object pDataOUT);

        /// <summary>
        /// Obtiene la fecha Actual del Sistema
        /// </summary>
        /// <returns>FechaHoraActual</returns>
        DateTime BuscarFechaServidor();

        /// <summary>
        /// Actualiza el estado de ejecución del programa
        /// </summary>
        /// <param name="pStCodProg">Código del programa</param>
        void ActualizarSalidas(string pStCodProg);

        /// <summary>
        /// Obtiene Path de Programas a partir de arreglo de programas
        /// </summary>
        /// <param name="pArrPrograma">Arreglo de programas</param>
        /// <param name="pStParams">Parametros (MOBILE|PUNTOVENTA)</param>
        /// <param name="pStTipUsua">Tipo de Usuario</param>
        /// <param name="pStCodUsua">Código del Usuario</param>
        /// <param name="pDataOUT">arreglo de salida</param>
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,out object pDataOUT);


        /// <summary>
        /// Members keep their order because it fixes the COM vtable slots of this interface, so new
        /// members belong at the end. These three cast pDataIN to object[], so a DBNull or single
        /// value fails.
        /// </summary>
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);


        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// Clase encargada de comunicarse con la capa de datos del Modulo1
    /// Funciones:
    /// 1.Permite el intercambio de datos de aplicaciones Mobiles, RDP, RemoteApp, Aplicaciones Web
    /// 2.Permite la consulta de informacion y la ejecucion de ordenes de actualizacion(ej:DataSetProviders).
    /// 3.Administra los Clientes(Instalaciones) que estan utilizando el aplicativo, ej:actualizaciones del sistema.
    /// 4.Permite la Autenticacion.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmDaaumBD.KNmDaaum")]
    [Guid("5EF2E327-0AB8-47BA-B901-C0945E0C83C1")]
    [ComVisible(true)]
    public class ComAppServer : IComAppServer, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Reported for timeouts, and in several methods for communication failures, where no
        /// reconnection is tried. The public members also make up the AutoDual class interface,
        /// whose layout follows declaration order.
        /// </summary>
        private const string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Null until Set_Appserver runs. A call before that fails with NullReferenceException
        /// inside the try and reaches COM as a COMException naming that type.
        /// </summary>
        IAppServerService com = null;
        /// <summary>
        /// Last login data, kept so InicializaServer can log in again on a new channel. Null until
        /// ProgramLogin has been called.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Kept by Set_Appserver so InicializaServer can rebuild the channel to the same address.
        /// </summary>
        private string g_servidor;
        private string g_endpoint;

        //Inicializa el servidor
        private void InicializaServer()
        {
            // Builds a fresh channel, since a failed WCF channel cannot be reused, then repeats
            // the login on it.
            this.Set_Appserver(this.g_servidor, this.g_endpoint);
            // Only a return of 1 raises. ProgramLogin itself returns 1 for communication and
            // timeout failures, so a reconnection that cannot reach the server ends here with that
            // message.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }

        }

        #region Ejecucion di infomacion
        /// <summary>
        /// Aplica los cambios (Delta) sobre el proveedor indicado
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch must stay first:
            // server faults go back as COMException and only transport failures reconnect. The
            // retry runs outside any try, so its failure reaches the caller unwrapped.
            try
            {
                object retorna = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull, which COM receives as a Null variant rather
                // than an Empty one.
                return (retorna == null ? System.DBNull.Value : retorna);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object retorna = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (retorna == null ? System.DBNull.Value : retorna);
            }
            catch (System.TimeoutException)
            {
                // Unlike most methods, a timeout here also reconnects and sends the same Delta
                // again.
                InicializaServer();
                object retorna = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (retorna == null ? System.DBNull.Value : retorna);
            }
            catch (Exception ex)
            {
                // The type name and message are joined with no separator, e.g.
                // System.InvalidCastException directly followed by its text.
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        /// <summary>
        /// Se encarga de obtener los registros de las vistas y tablas.
        /// </summary>
        /// <param name="ProviderName">Nombre Tabla|Nombre Vista</param>
        /// <param name="Count">Cantidad de registros a retornar</param>
        /// <param name="RecsOut">Valor de salida</param>
        /// <param name="Options">valor predeterminado 0</param>
        /// <param name="CommandText">Filtro de la busqueda</param>
        /// <param name="Params">Lista de parametros</param>
        /// <param name="OwnerData">Variable generica</param>
        /// <returns>DataSet, con la informacion de la consulta</returns>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Normalizes COM defaults: a null CommandText becomes "", and DBNull Params becomes ""
            // wrapped as { "" }. An object[] passes unchanged, and any other single value, e.g. 5,
            // becomes { 5 }.
            if (CommandText == null) CommandText = "";
            if (Params is System.DBNull) Params = "";
            object[] oParams = (Params is object[]) ? (object[])Params : new object[] { Params };

            try
            {
                object registros = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                // Params is reset to "" on every successful path, so values the service writes
                // back into oParams are not returned to the caller.
                Params = "";
                return registros;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object registros = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                Params = "";
                return registros;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                object registros = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                Params = "";
                return registros;
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        /// <summary>
        /// Se encarga de procesar peticiones de modificacion, eliminacion e insercion a las tablas
        /// </summary>
        /// <param name="ProviderName">Nombre Tabla|Nombre Vista</param>
        /// <param name="Data">Arreglo que contiene en la primera posicion la orden de proceso</param>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Runs before the try: DBNull becomes { "" }, and any value that is not an object[]
            // throws InvalidCastException straight to the caller, not as COMException.
            object[] oData = !(Data is System.DBNull) ? (object[])Data : new object[] { "" };

            try
            {
                return com.AS_DataRequest(ProviderName, oData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                // A communication failure reconnects and resends the request once. A timeout does
                // not retry and is reported as inactivity.
                return com.AS_DataRequest(ProviderName, oData);
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        /// <summary>
        /// Se encarga de obtener todas las vistas y tablas del sistema, igualmente los objetos que se crean vasado en un SELECT from.
        /// </summary>
        /// <returns>retorna un arreglo, con los nombres de todas las vistas y tablas en su base de datos(Puede tardarse unos segundos en procesar la solicitud).</returns>
        public object AS_GetProviderNames()
        {

            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        /// <summary>
        /// Administra lo códigos de clientes que ejecutan la solución Web
        /// </summary>
        /// <param name="ProviderName">nombre del Provider(En este caso no aplica)</param>
        /// <param name="OwnerData">Arreglo de información del cliente</param>
        /// <returns>Retorna Arreglo con el codigo del cliente y un valor donde indica si se requiere actualizaciones</returns>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        /// <summary>
        /// Permite la eliminacion y adicion de un registro en una tabla o vista
        /// </summary>
        /// <param name="ProviderName">Nombre Tabla|Vista</param>
        /// <param name="Row">Contiene el JSON para la ejecucion de la solicitud</param> 
        ///   Row = ""; //una fila de dato, existen en total 4 formatos.
        ///   Row = "{ 'K011_CENTRO_COSTO': { 'NC_CENTRO_COSTO':'Pruebas', 'CENTRO_COSTO': { 'CENTRO_COSTO': '00', 'EMPRESA': '1', 'CODIGO': '0' },'NIVEL': { 'EMPRESA': '1', 'NIVEL': 0  }}}";
        ///   //dos fila de datos, presentados de la siguiente forma EA010 es la informacion Maestra y EA011 es la informacion Detalle
        ///   Row = "{ "EA010_CONTEOS_FISICOS": {, ""COD_CONTEO_FISICO"":"50",""NC_CONTEO_FISICO"":"12345678", "BODEGA"{ ""COD_BODEGA"":"02","EMPRESA"":"1"},"EA011_CONT_FIS_DET":[{,""COD_BODEGA"":"02",""COD_CONTEO_FISICO"":"50","COD_ITEM"":"UHX-100","_loadlstore_":"INSERT","NC_CONTEO_FISICO"":"12345678","CANT_CONTEO"":"01","EFECTUADO_POR"..":""}]}}";
        ///   //incluye la informacion adicional.org
        ///   Row = "{ 'K011_CENTRO_COSTO': { 'NC_CENTRO_COSTO':'Pruebas', 'CENTRO_COSTO': { 'CENTRO_COSTO': '00', 'EMPRESA': '1', 'CODIGO': '0','ADICIONAL':{'APP':{}} },'NIVEL': { 'EMPRESA': '1', 'NIVEL': 0  }}}";
        /// 
        /// <param name="RequestType">1 es para guardar, 3 es para eliminar</param>
        /// <param name="OwnerData">por defecto pasen un String Vacio</param>
        /// <returns>1 para fallo|0 para exito</returns>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        /// <summary>
        /// se encarga eliminar e insertar.Ej:SELECT | INSERT - Solo se puede utilizar por programadores o asesores del sistema
        /// </summary>
        /// <param name="ProviderName">Nombre Tabla|Vista</param>
        /// <param name="CommandText">DELETE TABLE NAME|VISTA WHERE COD_CONSECUTIVO = :PARAM01</param>
        /// <param name="Params">Todos los parametros deben ir en un arreglo incluso si hay un solo parametro</param>
        /// <param name="OwnerData">por defecto ""</param>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            // Unlike the other data methods, a communication failure is reported with its message
            // and never reconnects.
            try { com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData); }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }
        #endregion

        #region Propiedades propias del aplicativo
        /// <summary>
        /// Se debe ejecutar una vez para parametrizar la comunicacion con la capa de datos
        /// </summary>
        /// <param name="valueA">Nombre de servidor de aplicaciones</param>
        /// <param name="valueB">Nombre del endpoint del servicio ofrecido por el servidor de aplicaciones</param>
        public void Set_Appserver(string valueA, string valueB)
        {
            this.g_servidor = valueA;
            this.g_endpoint = valueB;
            // Each call replaces com, and the previous channel is dropped without being closed.
            // The channel opens on its first call, so a wrong address fails only then.
            com = new ServiceWrapper<AppServerBridge.ServiceReference.IAppServerService>(valueA, valueB).Channel;
        }

        //Procesamiento de petición de login al sistema KM
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so InicializaServer reuses these data even when this
                // login fails.
                g_data_in = p_data_in;
                object[] pData_out;

                // p_data_in must be an object[] of login values (the client passes user and
                // password). Anything else fails the cast and becomes a COMException with only the
                // message.
                int ret = com.ProgramLogin((object[])p_data_in, out pData_out, out p_txtError);
                p_data_out = pData_out;
                return ret;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Communication and timeout failures do not throw. They return 1 with the
                // exception message and set p_data_out to 0, not an array.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception ex)
            {

                // Only the message is kept here, without the exception type name used elsewhere.
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {

            object[] tpData_in;
            // DBNull becomes { "" }. The cast below runs outside the try, so a non-array input
            // throws InvalidCastException unwrapped. The first element selects the command.
            if (pDataIN is System.DBNull)
            {
                tpData_in = new object[1] { "" };
            }
            else
            {
                tpData_in = (object[])pDataIN;
            }

            try
            {
                object[] pData_out;
                int iRet = com.Generic(tpData_in, out pData_out);
                pDataOUT = pData_out;
                return iRet;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // No reconnection here: a dropped connection is reported as inactivity, and the
                // caller must log in again.
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + ex.Message));
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Here the type name and message are separated by two spaces.
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + "  " + ex.Message));
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + "  " + ex.Message));
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua,out object pDataOUT)
        {
            try
            {

                object[] pData_out;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pData_out);
                pDataOUT = pData_out;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + "  " + ex.Message));
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + "  " + ex.Message));
            }
        }
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (System.TimeoutException e)
            {
                throw (new COMException(e.GetType().FullName + "  " + MensajeInactividad));
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + "  " + ex.Message));
            }
        }
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pData_out;

                int ret = com.EjecutarSQL((object[])pDataIN, out pData_out, out pStError);


                pDataOUT = pData_out;
                return ret;
            }

            catch (System.ServiceModel.FaultException e)
            {
                throw (new COMException(e.Message));
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // A communication failure or timeout reconnects and runs the statement again. The
                // retry is outside any try, so its exceptions reach the caller unwrapped.
                InicializaServer();
                object[] pData_out;

                int ret = com.EjecutarSQL((object[])pDataIN, out pData_out, out pStError);


                pDataOUT = pData_out;
                return ret;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                object[] pData_out;

                int ret = com.EjecutarSQL((object[])pDataIN, out pData_out, out pStError);


                pDataOUT = pData_out;
                return ret;
            }
            catch (Exception ex)
            {
                throw (new COMException(ex.GetType().FullName + "  " + ex.Message));
            }
        }
        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IDisposable Members

        /// <summary>
        /// termina y libera objetos no manejados
        /// </summary>
        public void Dispose()
        {
            // com is null when Set_Appserver was never called.
            if (this.com != null)
            {
                // A faulted channel throws on Close, so it is aborted instead. A
                // CommunicationException during Close also falls back to Abort.
                if (((IClientChannel)this.com).State == CommunicationState.Faulted)
                    ((IClientChannel)this.com).Abort();
                else
                {
                    try
                    {
                        ((IClientChannel)(this.com)).Close();
                    }
                    catch (System.ServiceModel.CommunicationException)
                    {
                        ((IClientChannel)this.com).Abort();
                    }
                }
            }
        }
        #endregion
    }
}
