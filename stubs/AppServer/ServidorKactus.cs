// Sustituto del servidor de aplicaciones Kactus: atiende el contrato IKNmDaaumWCF por net.tcp en la
// dirección de bucle local, con el protocolo de tramas de mensajes .NET de NetTcpBinding sin seguridad.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using AppServerBridge.ServiceReference;

namespace KactusAppServer
{
    /// <summary>
    /// Servidor que escucha en localhost:puerto, con una instancia de ServicioKactus (una sesión) por conexión
    /// </summary>
    public class ServidorKactus
    {
        private const string Espacio = "http://kactus";
        private static readonly object bloqueo = new object();

        private readonly int puerto;
        private readonly IDictionary<string, string> usuarios;
        private readonly List<TcpClient> conexiones = new List<TcpClient>();
        private TcpListener escucha;

        /// <param name="puerto">Puerto de escucha</param>
        /// <param name="usuarios">Claves por usuario</param>
        public ServidorKactus(int puerto, IDictionary<string, string> usuarios)
        {
            this.puerto = puerto;
            this.usuarios = usuarios;
        }

        /// <summary>
        /// Empieza a escuchar y a atender conexiones
        /// </summary>
        public void Iniciar()
        {
            escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Task.Run(() => Aceptar(escucha));
        }

        /// <summary>
        /// Cierra la escucha y todas las conexiones abiertas
        /// </summary>
        public void Detener()
        {
            escucha.Stop();
            lock (conexiones)
            {
                conexiones.ForEach(c => c.Close());
                conexiones.Clear();
            }
        }

        private async Task Aceptar(TcpListener escucha)
        {
            while (true)
            {
                TcpClient cliente = await escucha.AcceptTcpClientAsync();
                lock (conexiones)
                {
                    conexiones.Add(cliente);
                }
                _ = Task.Run(() => Atender(cliente));
            }
        }

        private void Atender(TcpClient cliente)
        {
            MessageEncoder codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager memoria = BufferManager.CreateBufferManager(0, int.MaxValue);
            ServicioKactus servicio = new ServicioKactus(usuarios);
            try
            {
                Stream flujo = cliente.GetStream();
                while (true)
                {
                    // Preamble records before 0x0C are read and skipped without any check, so any
                    // via path or encoding byte on this port reaches the same service. A WCF
                    // service host answers a wrong via or an unexpected record with a framing
                    // fault record. In this stub, an unknown byte, or -1 at end of stream, just
                    // closes the connection.
                    switch (flujo.ReadByte())
                    {
                        case 0x00:
                            Leer(flujo, 2);
                            break;
                        case 0x01:
                        case 0x03:
                            Leer(flujo, 1);
                            break;
                        case 0x02:
                            Leer(flujo, LeerTamano(flujo));
                            break;
                        case 0x0C:
                            flujo.WriteByte(0x0B);
                            break;
                        case 0x06:
                            Message peticion = codificador.ReadMessage(new ArraySegment<byte>(Leer(flujo, LeerTamano(flujo))), memoria);
                            ArraySegment<byte> salida = codificador.WriteMessage(Despachar(servicio, peticion), int.MaxValue, memoria);
                            flujo.WriteByte(0x06);
                            EscribirTamano(flujo, salida.Count);
                            flujo.Write(salida.Array, salida.Offset, salida.Count);
                            break;
                        case 0x07:
                            flujo.WriteByte(0x07);
                            return;
                        default:
                            return;
                    }
                }
            }
            finally
            {
                cliente.Close();
                lock (conexiones)
                {
                    conexiones.Remove(cliente);
                }
            }
        }

        /// <summary>
        /// Ejecuta la operación cuyo Action trae la petición y arma la respuesta, o la falla con el mensaje del error
        /// </summary>
        private static Message Despachar(ServicioKactus servicio, Message peticion)
        {
            Message respuesta;
            try
            {
                MethodInfo metodo = typeof(IAppServerService).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == peticion.Headers.Action);
                ParameterInfo[] parametros = metodo.GetParameters();
                object[] argumentos = new object[parametros.Length];
                XmlDictionaryReader lector = peticion.GetReaderAtBodyContents();
                lector.ReadStartElement(metodo.Name, Espacio);
                foreach (ParameterInfo parametro in parametros.Where(p => !p.IsOut))
                {
                    argumentos[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
                }
                if (servicio.Usuario == null && metodo.Name != "ProgramLogin")
                {
                    throw new InvalidOperationException("Sesion sin autenticar");
                }
                object resultado;
                lock (bloqueo)
                {
                    resultado = metodo.Invoke(servicio, argumentos);
                }
                respuesta = Message.CreateMessage(peticion.Version, metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Respuesta(metodo, resultado, argumentos));
            }
            catch (Exception e)
            {
                string mensaje = (e is TargetInvocationException ? e.InnerException : e).Message;
                respuesta = Message.CreateMessage(peticion.Version, FaultCode.CreateSenderFaultCode(null), mensaje, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        private static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Espacio, new[] { typeof(object[]) });
        }

        /// <summary>
        /// Cuerpo de la respuesta: NombreResponse con NombreResult y los parámetros out y ref
        /// </summary>
        private class Respuesta : BodyWriter
        {
            private readonly MethodInfo metodo;
            private readonly object resultado;
            private readonly object[] argumentos;

            public Respuesta(MethodInfo metodo, object resultado, object[] argumentos) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.argumentos = argumentos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escritor.WriteStartElement(metodo.Name + "Response", Espacio);
                if (metodo.ReturnType != typeof(void))
                {
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                }
                foreach (ParameterInfo parametro in metodo.GetParameters().Where(p => p.ParameterType.IsByRef))
                {
                    Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, argumentos[parametro.Position]);
                }
                escritor.WriteEndElement();
            }
        }

        private static byte[] Leer(Stream flujo, int cantidad)
        {
            byte[] datos = new byte[cantidad];
            flujo.ReadExactly(datos);
            return datos;
        }

        /// <summary>
        /// Tamaño en 7 bits por byte, los bajos primero; el bit alto indica que siguen más
        /// </summary>
        private static int LeerTamano(Stream flujo)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int octeto = flujo.ReadByte();
                tamano |= (octeto & 0x7F) << desplazamiento;
                if (octeto < 0x80)
                {
                    return tamano;
                }
            }
        }

        private static void EscribirTamano(Stream flujo, int tamano)
        {
            for (; tamano >= 0x80; tamano >>= 7)
            {
                flujo.WriteByte((byte)(tamano | 0x80));
            }
            flujo.WriteByte((byte)tamano);
        }
    }
}
