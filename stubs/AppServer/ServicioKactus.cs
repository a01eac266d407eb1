// Sustituto del servidor de aplicaciones Kactus: el servicio IKNmDaaumWCF de una sesión, que calcula
// cada respuesta con lo que recibe.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AppServerBridge.ServiceReference;

namespace KactusAppServer
{
    /// <summary>
    /// Servicio de una sesión; las tablas y los clientes son comunes a todas las sesiones del proceso
    /// </summary>
    public class ServicioKactus : IAppServerService
    {
        private static readonly Dictionary<string, List<object>> tablas = new Dictionary<string, List<object>>();
        private static readonly Dictionary<string, int> clientes = new Dictionary<string, int>();

        private readonly IDictionary<string, string> usuarios;
        private readonly List<string> salidas = new List<string>();
        private object empresa = "";

        public ServicioKactus(IDictionary<string, string> usuarios)
        {
            this.usuarios = usuarios;
        }

        /// <summary>
        /// Usuario que ingresó en la sesión, null antes del ingreso
        /// </summary>
        public string Usuario { get; private set; }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuario = Convert.ToString(pDataIN[0]);
            if (usuarios.TryGetValue(usuario, out string clave) && clave == Convert.ToString(pDataIN[1]))
            {
                Usuario = usuario;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            if (RequestType == 1)
            {
                Tabla(ProviderName).Add(Row);
                return 0;
            }
            return RequestType == 3 && tablas.TryGetValue(ProviderName, out List<object> filas) && filas.Remove(Row) ? 0 : 1;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] filas = Filas(ProviderName).Where(f => Convert.ToString(f).Contains(CommandText)).Take(Count < 0 ? int.MaxValue : Count).ToArray();
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Tabla(ProviderName).AddRange((object[])Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            if (Convert.ToString(Data[0]) != "CONTAR")
            {
                throw new InvalidOperationException("Orden no soportada: " + Data[0]);
            }
            return Filas(ProviderName).Count;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", tablas.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            string cliente = Convert.ToString(((object[])OwnerData)[0]);
            if (!clientes.TryGetValue(cliente, out int codigo))
            {
                clientes[cliente] = codigo = clientes.Count + 1;
            }
            return new object[] { codigo, false };
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            if (!CommandText.StartsWith("DELETE", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Comando no soportado: " + CommandText);
            }
            string valor = Convert.ToString(((object[])Params)[0]);
            OwnerData = Filas(ProviderName).RemoveAll(f => Convert.ToString(f).Contains(valor));
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            if (Convert.ToString(pDataIN[0]) == "ESTADO")
            {
                pDataOUT = new object[] { Usuario, empresa, string.Join(",", salidas) };
                return 0;
            }
            pDataOUT = new object[] { "Comando no soportado: " + pDataIN[0] };
            return 1;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(pStParams + "/" + p)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            Match consulta = Regex.Match(Convert.ToString(pDataIN[0]), @"^SELECT \* FROM (\w+)$", RegexOptions.IgnoreCase);
            if (!consulta.Success)
            {
                pStError = "Sentencia no soportada: " + pDataIN[0];
            }
            else if (!tablas.TryGetValue(consulta.Groups[1].Value, out List<object> filas))
            {
                pStError = "Proveedor desconocido: " + consulta.Groups[1].Value;
            }
            else
            {
                pDataOUT = filas.ToArray();
                pStError = "";
                return 0;
            }
            return 1;
        }

        private static List<object> Tabla(string proveedor)
        {
            if (!tablas.ContainsKey(proveedor))
            {
                tablas[proveedor] = new List<object>();
            }
            return tablas[proveedor];
        }

        private static List<object> Filas(string proveedor)
        {
            if (!tablas.TryGetValue(proveedor, out List<object> filas))
            {
                throw new InvalidOperationException("Proveedor desconocido: " + proveedor);
            }
            return filas;
        }
    }
}
