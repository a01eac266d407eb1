// Hace la parte del programa cliente COM (cliente Delphi MIDAS) que crea KNmDaaumBD.KNmDaaum.
using System;
using AppServerBridge;

if (args.Length < 4)
{
    Console.Error.WriteLine("Uso: ComClient SERVIDOR ENDPOINT USUARIO CLAVE");
    return 2;
}

ComAppServer servidor = new ComAppServer();
servidor.Set_Appserver(args[0], args[1]);
// ProgramLogin takes the user and key as one object array, and any non-zero result means the login
// failed; that case prints the returned error and exits with 1, while exit code 2 is kept for
// missing arguments.
if (servidor.ProgramLogin(new object[] { args[2], args[3] }, out _, out string error) != 0)
{
    Console.WriteLine(error);
    return 1;
}

// The calls below go through the MIDAS IAppServer interface, the view a Delphi client has of the
// object, rather than through ComAppServer's own members.
Midas.IAppServer appServer = servidor;
object ownerData = "";
object parametros = DBNull.Value;
appServer.AS_RowRequest("K011_CENTRO_COSTO", "{ 'K011_CENTRO_COSTO': { 'NC_CENTRO_COSTO':'Pruebas', 'CENTRO_COSTO': { 'CENTRO_COSTO': '00', 'EMPRESA': '1', 'CODIGO': '0' },'NIVEL': { 'EMPRESA': '1', 'NIVEL': 0  }}}", 1, ref ownerData);
// The reply is cast straight to object[], so a reply of any other shape throws
// InvalidCastException here; cantidad is the RecsOut count that the server reports, not
// registros.Length.
object[] registros = (object[])appServer.AS_GetRecords("K011_CENTRO_COSTO", -1, out int cantidad, 0, "", ref parametros, ref ownerData);
Console.WriteLine(cantidad + " registro(s) en K011_CENTRO_COSTO:");
foreach (object registro in registros)
{
    Console.WriteLine(registro);
}
Console.WriteLine("Proveedores: " + appServer.AS_GetProviderNames());
Console.WriteLine("Fecha del servidor: " + servidor.BuscarFechaServidor());
servidor.Dispose();
return 0;
