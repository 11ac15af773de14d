/*
 * Client for the licence service: PSServiciosClient has only the configuration-based constructor
 * and passes ValidaApp's XML through the channel, returning the reply as a string.
 */
using System.ServiceModel;

namespace PSServicio
{
    /// <summary>Contrato del servicio de licencias.</summary>
    [ServiceContract(ConfigurationName = "PSServicio.IPSServicios")]
    public interface IPSServicios
    {
        [OperationContract]
        string ValidaApp(string xml);
    }

    public class PSServiciosClient : ClientBase<IPSServicios>, IPSServicios
    {
        public string ValidaApp(string xml)
        {
            return Channel.ValidaApp(xml);
        }
    }
}
