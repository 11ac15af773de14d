/*
 * Declares the WCF contract that clients call. Every operation but GetDataUsingDataContract
 * returns a string, and for most of them that string is an XML or JSON document.
 * GetDataUsingDataContract exchanges a CompositeType instead. PagoNotaDeVenta pays a note by the
 * folio that GuardaNotaDeVenta returned.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

[ServiceContract]
public interface IService
{
    [OperationContract]
    string Login(string usuario, string password, string tipoVendedor);

    [OperationContract]
    string Articulo(string articulo, string almacen);

    [OperationContract]
    string Cajas();

    [OperationContract]
    string CajasEntrar(string idCaja);

    [OperationContract]
    string CajasCerrar(string idCaja);

    [OperationContract]
    string ValidaCajas(string codigo);

    [OperationContract]
    string Almacenes();

    [OperationContract]
    string GuardaNotaVentaEnEspera(string xml);

    [OperationContract]
    string GuardaNotaDeVenta(string xml);

    [OperationContract]
    string PagoNotaDeVenta(string xml, string folioNV);

    [OperationContract]
    string GeneraFolioReferencia();

    [OperationContract]
    string ValidaFolioEnEspera(string folio);

    [OperationContract]
    string ListaVendedores(int tipo);

    [OperationContract]
    string Validar();

    [OperationContract]
    string CatArticulos(string xml);

    [OperationContract]
    string CatalogoBascula(String xml);

    /// <summary>
    /// Takes the alert as JSON and answers in JSON, unlike the XML operations around it.
    /// </summary>
    [OperationContract]
    string EnvioDeAlerta(string json);

    [OperationContract]
    string GetData(int value);

    [OperationContract]
    CompositeType GetDataUsingDataContract(CompositeType composite);
}

/// <summary>
/// Only members marked DataMember are serialized, so a new property without the attribute would not
/// travel in requests or replies.
/// </summary>
[DataContract]
public class CompositeType
{
    [DataMember]
    public bool BoolValue { get; set; }

    [DataMember]
    public string StringValue { get; set; }
}
