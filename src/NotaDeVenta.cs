/*
 * Client for the remote sales-note service: the interface mirrors its contract, and ServiceClient
 * forwards each call unchanged through the WCF Channel, returning the server's string. Callers
 * pass the database type and connection string with every call. The payment call names the note by
 * the folio that GeneraNotaVenta returned.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace NotaDeVenta
{
    /// <summary>Contrato del servicio remoto de notas de venta.</summary>
    [ServiceContract(ConfigurationName = "NotaDeVenta.IService")]
    public interface IService
    {
        [OperationContract]
        string GeneraNotaVenta(string xml, string databaseType, string stringConnection);

        [OperationContract]
        string GeneraPagoNotaDeVenta(string xml, string databaseType, string stringConnection, string folioNV);

        [OperationContract]
        string FolioReferencia(string databaseType, string stringConnection);
    }

    public class ServiceClient : ClientBase<IService>, IService
    {
        /// <summary>
        /// Takes binding and address from the client endpoint configured under the
        /// ConfigurationName "NotaDeVenta.IService".
        /// </summary>
        public ServiceClient()
        {
        }

        /// <summary>
        /// Skips configuration, so the caller supplies both binding and address.
        /// </summary>
        public ServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public string GeneraNotaVenta(string xml, string databaseType, string stringConnection)
        {
            return Channel.GeneraNotaVenta(xml, databaseType, stringConnection);
        }

        public string GeneraPagoNotaDeVenta(string xml, string databaseType, string stringConnection, string folioNV)
        {
            return Channel.GeneraPagoNotaDeVenta(xml, databaseType, stringConnection, folioNV);
        }

        public string FolioReferencia(string databaseType, string stringConnection)
        {
            return Channel.FolioReferencia(databaseType, stringConnection);
        }
    }
}
