// Sustituto del servidor de aplicaciones Kactus: lo inicia en el puerto dado con los usuarios dados.
using System;
using System.Linq;
using System.Threading;
using KactusAppServer;

if (args.Length < 2 || !int.TryParse(args[0], out int puerto))
{
    Console.Error.WriteLine("Uso: AppServer PUERTO USUARIO:CLAVE [USUARIO:CLAVE ...]");
    return 2;
}

ServidorKactus servidor = new ServidorKactus(puerto, args.Skip(1).Select(a => a.Split(':', 2)).ToDictionary(p => p[0], p => p[1]));
servidor.Iniciar();
Console.WriteLine("Servidor Kactus en net.tcp://localhost:" + puerto + "/KNmDaaumWCF (Enter o Ctrl+C para terminar)");
if (Console.ReadLine() == null)
{
    Thread.Sleep(Timeout.Infinite);
}
servidor.Detener();
return 0;
