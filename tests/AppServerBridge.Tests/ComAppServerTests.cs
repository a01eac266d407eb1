/*
 * Tests drive ComAppServer the way a COM client would, against a ServidorKactus running in the
 * same process on a free loopback port. xUnit builds a new instance for each test, so every test
 * gets a fresh server and a bridge already logged in as ADMIN, and Dispose then closes both.
 * ServicioKactus keeps its tables and client codes in static fields, which outlive servers and
 * tests in the process, so each test writes to its own provider name. Reiniciar replaces the
 * server on the same port to make the bridge lose its session, and server failures reach the tests
 * as COMException carrying the server's message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AppServerBridge;
using KactusAppServer;
using Xunit;

namespace AppServerBridge.Tests
{
    /// <summary>
    /// Maneja ComAppServer como lo hace un cliente COM, contra el servidor sustituto en la dirección de bucle local
    /// </summary>
    public class ComAppServerTests : IDisposable
    {
        /// <summary>
        /// Text expected inside the exception that BuscarFechaServidor raises once the server
        /// behind the bridge has been replaced.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        private static readonly Dictionary<string, string> usuarios = new Dictionary<string, string> { ["ADMIN"] = "clave" };

        private readonly int puerto;
        private ServidorKactus servidor;
        private readonly ComAppServer puente = new ComAppServer();
        /// <summary>
        /// Passed by ref to almost every call; AS_Execute writes its deleted-row count into it, so
        /// it can stop being a string partway through a test.
        /// </summary>
        private object ownerData = "";

        public ComAppServerTests()
        {
            // Port 0 lets the system choose a free port, and the listener is stopped right away so
            // that ServidorKactus can bind the same port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            servidor = new ServidorKactus(puerto, usuarios);
            servidor.Iniciar();
            puente.Set_Appserver("localhost:" + puerto, "KNmDaaumWCF");
            // The login has to happen first, because Despachar rejects every operation except
            // ProgramLogin with "Sesion sin autenticar" while the session has no user.
            Assert.Equal(0, puente.ProgramLogin(new object[] { "ADMIN", "clave" }, out object datos, out string error));
            Assert.Equal(new object[] { "ADMIN" }, datos);
        }

        public void Dispose()
        {
            puente.Dispose();
            servidor.Detener();
        }

        private object[] Registros(string proveedor)
        {
            object parametros = new object[0];
            // A Count of -1 becomes Take(int.MaxValue) in the stub, and an empty CommandText keeps
            // every row because Contains("") is always true.
            return (object[])puente.AS_GetRecords(proveedor, -1, out _, 0, "", ref parametros, ref ownerData);
        }

        private void Guardar(string proveedor, params object[] filas)
        {
            foreach (object fila in filas)
            {
                // RequestType 1 appends the row to the provider's table, creating the table if
                // needed, and the stub answers 0.
                Assert.Equal(0, puente.AS_RowRequest(proveedor, fila, 1, ref ownerData));
            }
        }

        [Fact]
        public void ProgramLogin_ClaveIncorrecta_Retorna1ConMensaje()
        {
            using ComAppServer otro = new ComAppServer();
            otro.Set_Appserver("localhost:" + puerto, "KNmDaaumWCF");
            Assert.Equal(1, otro.ProgramLogin(new object[] { "ADMIN", "mala" }, out object datos, out string error));
            Assert.Equal("Usuario o clave incorrectos", error);
            Assert.Empty((object[])datos);
        }

        [Fact]
        public void AS_RowRequest_GuardaYElimina()
        {
            Guardar("T_FILAS", "a", "b");
            // RequestType 3 removes the first equal row: the first call finds "a" and returns 0,
            // the second no longer finds it and returns 1.
            Assert.Equal(0, puente.AS_RowRequest("T_FILAS", "a", 3, ref ownerData));
            Assert.Equal(1, puente.AS_RowRequest("T_FILAS", "a", 3, ref ownerData));
            Assert.Equal(new object[] { "b" }, Registros("T_FILAS"));
        }

        [Fact]
        public void AS_GetRecords_FiltraYLimita()
        {
            Guardar("T_REGISTROS", "uno", "dos", "tres", "doce");
            object parametros = new object[] { "x" };
            // The filter "do" matches "dos" and "doce" in insertion order, and Count 1 keeps only
            // "dos", so RecsOut is 1.
            object filas = puente.AS_GetRecords("T_REGISTROS", 1, out int recsOut, 0, "do", ref parametros, ref ownerData);
            Assert.Equal(new object[] { "dos" }, filas);
            Assert.Equal(1, recsOut);
            // The array sent as Params must come back from the bridge as an empty string.
            Assert.Equal("", parametros);
            // Filtering only reads the rows; all four are still stored.
            Assert.Equal(4, Registros("T_REGISTROS").Length);
        }

        [Fact]
        public void AS_ApplyUpdates_AgregaElDeltaYRetornaDBNull()
        {
            // Each element of the Delta array becomes its own row, and the stub's null result has
            // to reach the caller as DBNull.Value.
            object resultado = puente.AS_ApplyUpdates("T_DELTA", new object[] { "a", 2 }, 0, out int errores, ref ownerData);
            Assert.Equal(DBNull.Value, resultado);
            Assert.Equal(0, errores);
            Assert.Equal(new object[] { "a", 2 }, Registros("T_DELTA"));
        }

        [Fact]
        public void AS_DataRequest_Cuenta()
        {
            Guardar("T_CONTAR", "a", "b", "c");
            // "CONTAR" is the only order the stub accepts, and it returns the row count of the
            // provider, here 3.
            Assert.Equal(3, puente.AS_DataRequest("T_CONTAR", new object[] { "CONTAR" }));
        }

        [Fact]
        public void AS_GetProviderNames_NombresOrdenados()
        {
            Guardar("T_NOMBRE_B", "x");
            Guardar("T_NOMBRE_A", "x");
            // Contains is used instead of Equal because providers from other tests share the
            // static table list. Ordinal sorting puts T_NOMBRE_A first even though T_NOMBRE_B was
            // saved first.
            Assert.Contains("T_NOMBRE_A,T_NOMBRE_B", (string)puente.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams_MismoCodigoParaElMismoCliente()
        {
            // The first element of OwnerData is the client key. Codes are handed out as count+1 in
            // the order keys are first seen and kept statically, so only equality between codes is
            // checked, never their values.
            object cliente = new object[] { "CLIENTE_PARAMS" };
            object[] primero = (object[])puente.AS_GetParams("", ref cliente);
            object[] segundo = (object[])puente.AS_GetParams("", ref cliente);
            object otroCliente = new object[] { "CLIENTE_OTRO" };
            Assert.Equal(primero, segundo);
            Assert.Equal(false, primero[1]);
            Assert.NotEqual(primero[0], ((object[])puente.AS_GetParams("", ref otroCliente))[0]);
        }

        [Fact]
        public void AS_Execute_EliminaYCuenta()
        {
            Guardar("T_EJECUTAR", "x1", "y", "x2");
            object parametros = new object[] { "x" };
            // Only a command starting with "DELETE" is accepted, and the rest of the text is
            // ignored. Params[0] "x" removes every row containing "x" (x1 and x2), so 2 is written
            // back into ownerData.
            puente.AS_Execute("T_EJECUTAR", "DELETE T_EJECUTAR WHERE COD = :PARAM01", ref parametros, ref ownerData);
            Assert.Equal(2, ownerData);
            Assert.Equal(new object[] { "y" }, Registros("T_EJECUTAR"));
        }

        [Fact]
        public void Generic_EstadoConEmpresaYSalidas_YComandoDesconocido()
        {
            // The company and the output list live in the session's ServicioKactus instance, and
            // "ESTADO" returns them with the user, joining the outputs with commas.
            puente.AsignaEmpresa(new object[] { "7" });
            puente.ActualizarSalidas("KNMPROG1");
            puente.ActualizarSalidas("KNMPROG2");
            Assert.Equal(0, puente.Generic(new object[] { "ESTADO" }, out object estado));
            Assert.Equal(new object[] { "ADMIN", "7", "KNMPROG1,KNMPROG2" }, estado);
            Assert.Equal(1, puente.Generic(new object[] { "OTRO" }, out object error));
            Assert.Equal(new object[] { "Comando no soportado: OTRO" }, error);
        }

        [Fact]
        public void BuscarFechaServidor_FechaActual()
        {
            // Server and test read DateTime.Now on the same machine, so a window of one minute on
            // each side is enough.
            Assert.InRange(puente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_UnaRutaPorPrograma()
        {
            // The stub builds each path as pStParams + "/" + program and ignores the user type and
            // code.
            puente.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "MOBILE", "U", "ADMIN", out object rutas);
            Assert.Equal(new object[] { "MOBILE/P1", "MOBILE/P2" }, rutas);
        }

        [Fact]
        public void GenerarRMT_CuentaLosDatos()
        {
            Assert.Equal(3, puente.GenerarRMT(new object[] { 1, "b", 3 }));
        }

        [Fact]
        public void EjecutarSQL_SelectYErrores()
        {
            Guardar("T_SQL", "a", "b");
            // The pattern ignores case, so a lowercase select matches, but the table name still
            // goes through an ordinal dictionary lookup.
            Assert.Equal(0, puente.EjecutarSQL(new object[] { "select * from T_SQL" }, out object filas, out string error));
            Assert.Equal(new object[] { "a", "b" }, filas);
            Assert.Equal(1, puente.EjecutarSQL(new object[] { "SELECT * FROM T_NINGUNA" }, out filas, out error));
            Assert.Equal("Proveedor desconocido: T_NINGUNA", error);
            // pDataOUT is set to an empty array before any check, so a failed statement still
            // returns an empty array.
            Assert.Empty((object[])filas);
        }

        [Fact]
        public void FallaDelServidor_LlegaComoCOMExceptionConSuMensaje()
        {
            // Filas throws InvalidOperationException. Despachar turns it into a SOAP fault holding
            // only the message, and the bridge raises that text as a COMException.
            COMException e = Assert.Throws<COMException>(() => Registros("T_NINGUNA"));
            Assert.Equal("Proveedor desconocido: T_NINGUNA", e.Message);
        }

        [Fact]
        public void DBNull_SeEnviaComoArregloConCadenaVacia()
        {
            Guardar("T_NULO", "a");
            object parametros = DBNull.Value;
            Assert.Equal(new object[] { "a" }, puente.AS_GetRecords("T_NULO", -1, out int recsOut, 0, null, ref parametros, ref ownerData));
            // DBNull goes out as an array holding one empty string, so Data[0] is "" and the
            // message ends right after the colon.
            Assert.Equal("Orden no soportada: ", Assert.Throws<COMException>(() => puente.AS_DataRequest("T_NULO", DBNull.Value)).Message);
            Assert.Equal(1, puente.Generic(DBNull.Value, out object salida));
            Assert.Equal(new object[] { "Comando no soportado: " }, salida);
        }

        [Fact]
        public void SesionPerdida_ReconectaEIngresaDeNuevo_SalvoBuscarFechaServidor_YSinServidorFalla()
        {
            // The row outlives the restart because the tables are static; only the session and its
            // login are lost.
            Guardar("T_SESION", "a");
            Reiniciar();
            // After a restart, BuscarFechaServidor fails with the inactivity message, while the
            // calls after it reconnect and log in again on their own.
            Assert.Contains(Inactividad, Assert.Throws<COMException>(() => puente.BuscarFechaServidor()).Message);
            Assert.Equal(new object[] { "a" }, Registros("T_SESION"));
            Reiniciar();
            Assert.Equal(DBNull.Value, puente.AS_ApplyUpdates("T_SESION", new object[] { "b" }, 0, out int errores, ref ownerData));
            Reiniciar();
            Assert.Equal(0, puente.EjecutarSQL(new object[] { "SELECT * FROM T_SESION" }, out object filas, out string error));
            Assert.Equal(new object[] { "a", "b" }, filas);
            // With no server listening, data calls throw COMException, but ProgramLogin reports
            // the failure as a return value of 1 with a non-empty error.
            servidor.Detener();
            Assert.Throws<COMException>(() => Registros("T_SESION"));
            Assert.Equal(1, puente.ProgramLogin(new object[] { "ADMIN", "clave" }, out object datos, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void Dispose_CierraElCanal_AunSinServidor()
        {
            servidor.Detener();
            Assert.Throws<COMException>(() => puente.BuscarFechaServidor());
            puente.Dispose();
            // After Dispose, calls still fail as COMException, with a message that names
            // ObjectDisposedException. The Dispose of the test class then disposes puente a second
            // time.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => puente.GenerarRMT(new object[0])).Message);
        }

        /// <summary>
        /// The same port keeps the bridge's address valid. Detener closes the old connections, and
        /// each new connection gets a session with no user.
        /// </summary>
        private void Reiniciar()
        {
            servidor.Detener();
            servidor = new ServidorKactus(puerto, usuarios);
            servidor.Iniciar();
        }
    }
}
