using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Crea el canal WCF net.tcp hacia el servicio ofrecido por el servidor de aplicaciones
    /// </summary>
    /// <typeparam name="T">Contrato del servicio</typeparam>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// Prepara el canal hacia net.tcp://servidor/endpoint
        /// </summary>
        /// <param name="servidor">Nombre de servidor de aplicaciones (servidor o servidor:puerto)</param>
        /// <param name="endpoint">Nombre del endpoint del servicio ofrecido por el servidor de aplicaciones</param>
        public ServiceWrapper(string servidor, string endpoint)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + servidor + "/" + endpoint));
            // The channel connects on its first call, not here.
            this.Channel = factory.CreateChannel();
        }

        /// <summary>
        /// Canal con el contrato del servicio
        /// </summary>
        public T Channel { get; private set; }
    }
}
