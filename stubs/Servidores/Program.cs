// Stand-ins, on this machine, for two servers that the service calls and that can't be had here (see README):
// - NotaDeVenta: the remote sales-note server. It numbers the notes it is sent and their payments, and answers a
//   fault for the payment of a note it never issued. Its numbers live as long as the program.
// - PSServicios: the licence server. Its ValidaApp always refuses.
// Usage: Servidores.exe http://127.0.0.1:8081 (the service's Web.config points at NotaDeVenta and PSServicios there).
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Xml;

[ServiceBehavior(IncludeExceptionDetailInFaults = true)]
class NotasDeVenta : NotaDeVenta.IService
{
    // folio of each note issued, with the folio of its payment ("" until it is paid)
    private static readonly Dictionary<string, string> notasEmitidas = new Dictionary<string, string>();
    private static int notas;
    private static int pagos;
    private static int referencias;

    public string GeneraNotaVenta(string xml, string databaseType, string stringConnection)
    {
        new XmlDocument().LoadXml(xml);
        lock (notasEmitidas)
        {
            string folio = "NV" + (++notas);
            notasEmitidas.Add(folio, "");
            return folio;
        }
    }

    public string GeneraPagoNotaDeVenta(string xml, string databaseType, string stringConnection, string folioNV)
    {
        new XmlDocument().LoadXml(xml);
        lock (notasEmitidas)
        {
            if (folioNV == null || !notasEmitidas.ContainsKey(folioNV))
            {
                throw new FaultException("No existe la nota de venta " + folioNV + ".");
            }
            notasEmitidas[folioNV] = "PG" + (++pagos);
            return notasEmitidas[folioNV];
        }
    }

    public string FolioReferencia(string databaseType, string stringConnection)
    {
        return "REF" + Interlocked.Increment(ref referencias);
    }
}

class Licencias : PSServicio.IPSServicios
{
    public string ValidaApp(string xml)
    {
        return "<DATOS><Valida Estatus=\"0\" Vigencia=\"\"/></DATOS>";
    }
}

static class Program
{
    static void Main(string[] args)
    {
        Abre(typeof(NotasDeVenta), typeof(NotaDeVenta.IService), args[0] + "/NotaDeVenta");
        Abre(typeof(Licencias), typeof(PSServicio.IPSServicios), args[0] + "/PSServicios");
        Console.WriteLine("Servidores en " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    static void Abre(Type servicio, Type contrato, string direccion)
    {
        ServiceHost host = new ServiceHost(servicio, new Uri(direccion));
        host.AddServiceEndpoint(contrato, new BasicHttpBinding(), "");
        host.Open();
    }
}
