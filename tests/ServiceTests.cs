/*
 * Exercises the running service end to end over a BasicHttpBinding channel. Each test seeds rows
 * straight into the service's MySQL database with Sql, then checks the XML, JSON or table rows
 * that an operation leaves. Helpers build the shared pieces: Clave encodes passwords as the
 * service stores them, Articulo inserts a catalogue row with a base unit, Linea writes one sale
 * line, and Respuesta picks the reply's Respuesta element. Several tests empty and refill whole
 * lookup tables such as tblEmpresa, tblImpuestos or tblcatunidades, so they only work one at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml.Linq;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test calls the service that `bash run.sh test` started, and seeds and reads its database directly.
// The tests share that database: each one uses rows of its own.
public class ServiceTests
{
    /// <summary>
    /// One channel for the whole class, created once; its URL must match where the service is
    /// hosted.
    /// </summary>
    static readonly IService servicio =
        new ChannelFactory<IService>(new BasicHttpBinding(), "http://127.0.0.1:8080/Service.svc").CreateChannel();

    /// <summary>
    /// Runs SQL that may hold several statements on a new connection and returns ExecuteScalar's
    /// result, which the checks read and the seeding calls ignore.
    /// </summary>
    static object Sql(string sql, params object[] valores)
    {
        using (MySqlConnection cxn = new MySqlConnection("Server=127.0.0.1;Port=3307;Database=pos;User ID=root;AutoEnlist=false"))
        {
            cxn.Open();
            MySqlCommand comando = new MySqlCommand(sql, cxn);
            for (int i = 0; i < valores.Length; i++)
            {
                comando.Parameters.AddWithValue("@p" + i, valores[i]);
            }
            return comando.ExecuteScalar();
        }
    }

    // a password as the service stores it, through its own Base64Encode
    static string Clave(string password)
    {
        // Calls the private instance method by reflection on a throwaway Service, so the seeded
        // PASS1_USU values match what Login and ListaVendedores expect. Renaming that method or
        // making it static breaks every test that uses Clave.
        return (string)typeof(Service).GetMethod("Base64Encode", BindingFlags.NonPublic | BindingFlags.Instance)
                                      .Invoke(new Service(), new object[] { password });
    }

    static XElement Respuesta(string xml)
    {
        // Gives null when the root has no Respuesta child, so a later Attribute call throws
        // NullReferenceException instead of failing an assertion.
        return XElement.Parse(xml).Element("Respuesta");
    }

    // an article changed on the date given, with its base unit PZA at 10.00 (11.60 with taxes)
    static void Articulo(string codigo, string descripcion, string archivo, int paquete, string fecha, string imagen)
    {
        // Both inserts go in one round trip. @p4 fills all three date columns, so a null fecha
        // leaves them null. The unit's barcode is the code followed by "01", and COD_IMP 1 is the
        // tax code the note test maps to 16.
        Sql("INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, DES2_ART, COD_IMP, IMP2_ART, ARCHIVO, ART_PAQ, FEC_ING, FEC_UCP, FEC_CAMBIO, " +
            "COD_TIPO, ES_SERVICIO, IMGBIT_ART) VALUES (@p0, @p1, '', 1, 0, @p2, @p3, @p4, @p4, @p4, 1, 0, @p5);" +
            "INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA, IMPTO_IMP, COD_BARRAS) VALUES (@p0, 'PZA', 1, 10, 11.6, 0, CONCAT(@p0, '01'));",
            codigo, descripcion, archivo, paquete, fecha, imagen);
    }

    static string Linea(string codigo, string unidad, string cantidad, string precio, string folio)
    {
        // NUM_CAJ, VEN_CAJ and COD_ALM are fixed. PREC_ART is the price charged against a
        // PRECIO_ART of 11.60, so a price of 10.44 reads as a 10% discount. Values are pasted in
        // as they are, so they must hold no quote or ampersand.
        return "<Articulo NUM_CAJ=\"1\" CAN_ART=\"" + cantidad + "\" COD1_ART=\"" + codigo + "\" VEN_CAJ=\"4\" COD_ALM=\"01\" CAJA_FOLIO=\"" +
               folio + "\" UND_ART=\"" + unidad + "\" PREC_ART=\"" + precio + "\" PRECIO_ART=\"11.60\"/>";
    }

    [Fact]
    public void GetDataAndDataContract()
    {
        Assert.Equal("You entered: 5", servicio.GetData(5));
        // The data contract gets "Suffix" appended to StringValue only when BoolValue is true, and
        // comes back unchanged otherwise.
        Assert.Equal("HolaSuffix", servicio.GetDataUsingDataContract(new CompositeType { BoolValue = true, StringValue = "Hola" }).StringValue);
        Assert.Equal("Hola", servicio.GetDataUsingDataContract(new CompositeType { StringValue = "Hola" }).StringValue);
    }

    /// <summary>
    /// LGBLOQ is refused only for status 9. LGVEND is refused for type 2 because its seller row has
    /// type 1. LGCANC's seller row has 0 in the last column, and LGSINV has no seller row at all.
    /// LGADMIN, the only user with TIP_USU 1, is expected to pass with type 9 though it has no
    /// seller row.
    /// </summary>
    [Theory]
    [InlineData("LGADMIN", "secreta", "9", "")]
    [InlineData("LGVEND", "secreta", "1", "")]
    [InlineData("LGVEND", "otra", "1", "El password no es correcto.")]
    [InlineData("LGNADIE", "secreta", "1", "El usuario no existe.")]
    [InlineData("LGBLOQ", "secreta", "1", "El usuario se encuentra bloqueado")]
    [InlineData("LGVEND", "secreta", "2", "Tipo de vendedor no permitido.")]
    [InlineData("LGCANC", "secreta", "1", "El vendedor cancelado.")]
    [InlineData("LGSINV", "secreta", "1", "El usuario no es vendedor.")]
    public void Login(string usuario, string password, string tipo, string mensaje)
    {
        // Every case reseeds the LG users and recreates tblStatUsuarios, so the order of the cases
        // doesn't matter. All users share one encoded password.
        Sql("DELETE FROM tblUsuarios WHERE COD_USU LIKE 'LG%'; DELETE FROM tblvendedores WHERE COD_USU LIKE 'LG%';" +
            "DELETE FROM tblStatUsuarios; INSERT INTO tblStatUsuarios VALUES (0, 'Activo'), (9, 'Bloqueado');" +
            "INSERT INTO tblUsuarios (COD_USU, PASS1_USU, NOM_USU, ESTATUS, TIP_USU) VALUES ('LGADMIN', @p0, 'Admin', 0, 1), " +
            "('LGVEND', @p0, 'Vendedor', 0, 2), ('LGBLOQ', @p0, 'Bloqueado', 9, 2), ('LGCANC', @p0, 'Cancelado', 0, 2), " +
            "('LGSINV', @p0, 'Sin vendedor', 0, 2); INSERT INTO tblvendedores VALUES ('LGVEND', 1, 1), ('LGCANC', 1, 0), ('LGBLOQ', 1, 1);",
            Clave("secreta"));

        XElement datos = XElement.Parse(servicio.Login(usuario, password, tipo));

        Assert.Equal(mensaje, (string)datos.Element("Mensaje").Attribute("Descripcion"));
        // Success carries Id "0", an empty Descripcion and a Usuario element; any refusal carries
        // Id "1" and no Usuario.
        Assert.Equal(mensaje.Length == 0 ? "0" : "1", (string)datos.Element("Mensaje").Attribute("Id"));
        Assert.Equal(mensaje.Length == 0, datos.Element("Usuario") != null);
    }

    [Fact]
    public void ListaVendedoresDecodesPasswords()
    {
        Sql("INSERT INTO tblUsuarios (COD_USU, PASS1_USU, NOM_USU, ESTATUS, TIP_USU) VALUES ('LVUNO', @p0, 'Uno', 0, 2), " +
            "('LVBAJA', @p0, 'Baja', 9, 2); INSERT INTO tblvendedores VALUES ('LVUNO', 7, 1), ('LVBAJA', 7, 1);", Clave("clave7"));

        var usuarios = XElement.Parse(servicio.ListaVendedores(7)).Elements("Usuario").ToList();

        // LVBAJA has status 9 and is left out. LVUNO's PASS1_USU comes back as the plain text, not
        // the stored encoding.
        Assert.Equal(new[] { "LVUNO" }, usuarios.Select(u => (string)u.Attribute("COD_USU")));
        Assert.Equal("clave7", (string)usuarios[0].Attribute("PASS1_USU"));
    }

    [Fact]
    public void ArticuloByBarcodeCodeAndExtraCode()
    {
        Articulo("AR1", "Refresco", "", 0, "2026-01-10", null);
        // AV1 and AV2 are type-1 (sales) warehouses and AB1 is type 2. The box unit CJA holds 12
        // pieces and has its own barcode.
        Sql("INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA, IMPTO_IMP, COD_BARRAS) VALUES ('AR1', 'CJA', 12, 100, 116, 0, 'AR1CJA');" +
            "INSERT INTO tblCodArticuloExtra VALUES ('AR1', 'AR1EXTRA', 1);" +
            "INSERT INTO tblCatAlmacenes VALUES ('AV1', 'Venta', 1), ('AB1', 'Bodega', 2), ('AV2', 'Mostrador', 1);" +
            "INSERT INTO tblExiPorAlmacen (COD1_ART, COD_ALM, EXI_ALM) VALUES ('AR1', 'AV1', 30), ('AR1', 'AB1', 100), ('AR1', 'AV2', 6);");

        XElement caja = XElement.Parse(servicio.Articulo("AR1CJA", "")).Element("Articulo");
        // The box barcode selects the CJA unit and its prices. With no warehouse named, stock is
        // summed over sales warehouses and expressed in that unit: (30 + 6) / 12 = 3.
        Assert.Equal(new[] { "AR1", "CJA", "116.00", "100.00", "3" },
                     new[] { "Codigo", "Unidad", "Precio", "PrecioArt", "Existencia" }.Select(a => (string)caja.Attribute(a)));

        // Naming a warehouse gives its stock alone, 100 in AB1, even though AB1 is not a sales
        // warehouse. The article code itself selects the base unit PZA.
        XElement pieza = XElement.Parse(servicio.Articulo("AR1", "AB1")).Element("Articulo");
        Assert.Equal(new[] { "PZA", "11.60", "10.00", "100", "Refresco" },
                     new[] { "Unidad", "Precio", "PrecioArt", "Existencia", "Descripcion" }.Select(a => (string)pieza.Attribute(a)));

        // An extra code resolves to its article and reports the summed 36 pieces.
        Assert.Equal("36", (string)XElement.Parse(servicio.Articulo("AR1EXTRA", "")).Element("Articulo").Attribute("Existencia"));
        // An unknown warehouse gives "--", and an unknown code gives a Mensaje element instead of
        // Articulo.
        Assert.Equal("--", (string)XElement.Parse(servicio.Articulo("AR1", "AV9")).Element("Articulo").Attribute("Existencia"));
        Assert.Equal("No existe el artículo", (string)XElement.Parse(servicio.Articulo("AR1NADA", "")).Element("Mensaje").Attribute("msn"));
    }

    [Fact]
    public void ArticuloAnswersAfterAnArticleWithoutBaseUnitFails()
    {
        Articulo("AU1", "Normal", "", 0, null, null);
        // AU2 has a CJA unit but no PZA base unit.
        Sql("INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, ARCHIVO) VALUES ('AU2', 'Sin unidad base', '');" +
            "INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA) VALUES ('AU2', 'CJA', 12, 100, 116);");

        // The service is expected to fault for AU2, yet the very next request for AU1 must still
        // be answered normally.
        Assert.Throws<FaultException>(() => servicio.Articulo("AU2", ""));
        Assert.Equal("AU1", (string)XElement.Parse(servicio.Articulo("AU1", "")).Element("Articulo").Attribute("Codigo"));
    }

    [Fact]
    public void ArticuloImageFromFileBlobCompanyOrDefault()
    {
        string archivo = Path.Combine(Path.GetTempPath(), "articulo-prueba.png");
        // The service reads the path stored in ARCHIVO itself, so the file must exist where the
        // service runs.
        File.WriteAllBytes(archivo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        Articulo("IM1", "Con archivo", archivo, 0, null, null);
        Articulo("IM2", "Con imagen", "", 0, null, "aW1hZ2Vu");
        Articulo("IM3", "Imagen vacia", "", 0, null, "");
        Articulo("IM4", "Sin imagen", "", 0, null, null);
        // tblEmpresa is emptied first, so company 1 is the only source IM3's fallback can use.
        Sql("DELETE FROM tblEmpresa; INSERT INTO tblEmpresa (COD_EMPRESA, NOM_COM, IMGBIT_EMPRESA) VALUES (1, 'Tienda', 'ZW1wcmVzYQ==');");
        Func<string, string> imagen = codigo => (string)XElement.Parse(servicio.Articulo(codigo, "")).Element("Articulo").Attribute("Imagen");

        // Image sources as the test expects them. A file in ARCHIVO is read and sent in Base64,
        // and otherwise IMGBIT_ART is sent as stored. An empty IMGBIT_ART falls back to the
        // company image. A null one gets a default image that differs from the test file.
        Assert.StartsWith("iVBORw0KGgo", imagen("IM1"));
        Assert.Equal("aW1hZ2Vu", imagen("IM2"));
        Assert.Equal("ZW1wcmVzYQ==", imagen("IM3"));
        Assert.StartsWith("iVBORw0KGgo", imagen("IM4"));
        Assert.NotEqual(imagen("IM1"), imagen("IM4"));
    }

    [Fact]
    public void CajasAreTakenAndFreed()
    {
        // 701 and 702 differ only in the third value, 4 against 1, and only 701 is offered by
        // Cajas.
        Sql("INSERT INTO tblCajas VALUES (701, 'Caja 701', 4, 0), (702, 'Caja 702', 1, 0);");

        var cajas = XElement.Parse(servicio.Cajas()).Elements("Caja").Select(c => (string)c.Attribute("Codigo")).ToList();
        Assert.Contains("701", cajas);
        Assert.DoesNotContain("702", cajas);

        Func<string, string> estatus = xml => (string)XElement.Parse(xml).Element("Caja").Attribute("Estatus");
        // Trace for 701. Entering the free box gives 1, and entering it again gives 0. ValidaCajas
        // gives 1 while the box is taken. Closing gives 1 and closing again gives 0, after which
        // USO_CAJ is back to 0.
        Assert.Equal("1", estatus(servicio.CajasEntrar("701")));
        Assert.Equal("1", estatus(servicio.ValidaCajas("701")));
        Assert.Equal("0", estatus(servicio.CajasEntrar("701")));
        Assert.Equal("1", estatus(servicio.CajasCerrar("701")));
        Assert.Equal("0", estatus(servicio.ValidaCajas("701")));
        Assert.Equal("0", estatus(servicio.CajasCerrar("701")));
        Assert.Equal(0, Convert.ToInt32(Sql("SELECT USO_CAJ FROM tblCajas WHERE COD_CAJ = 701")));

        // Entering 702, a box Cajas does not offer, gives 2. An unknown box gives a Mensaje
        // element instead of Caja.
        Assert.Equal("2", estatus(servicio.CajasEntrar("702")));
        Assert.Equal("No existe la caja.", (string)XElement.Parse(servicio.CajasCerrar("799")).Element("Mensaje"));
        Assert.Equal("No existe la caja.", (string)XElement.Parse(servicio.ValidaCajas("799")).Element("Mensaje"));
    }

    [Fact]
    public void AlmacenesListsSalesWarehouses()
    {
        Sql("INSERT INTO tblCatAlmacenes VALUES ('WV1', 'Piso', 1), ('WB1', 'Bodega', 2);");

        var almacenes = XElement.Parse(servicio.Almacenes()).Elements("Almacen").ToList();

        // Only type-1 warehouses are listed, with their name as Descripcion.
        Assert.Contains(almacenes, a => (string)a.Attribute("Codigo") == "WV1" && (string)a.Attribute("Descripcion") == "Piso");
        Assert.DoesNotContain(almacenes, a => (string)a.Attribute("Codigo") == "WB1");
    }

    [Fact]
    public void NotaVentaEnEsperaIsSavedWithDiscountAndTotal()
    {
        Articulo("NE1", "Leche", "", 0, null, null);
        // NE1, its extra code NE1EXTRA and its scale code 87001 all resolve to NE1. tblImpuestos
        // is replaced so that tax code 1 means 16.
        Sql("INSERT INTO tblCodArticuloExtra VALUES ('NE1', 'NE1EXTRA', 1); INSERT INTO tblRelArticuloBascula VALUES ('NE1', 'NE1EAN', '87001');" +
            "DELETE FROM tblImpuestos; INSERT INTO tblImpuestos VALUES (0, 0), (1, 16);");
        // 0 means the folio is free; after a note is saved under it, the same call gives 1.
        Assert.Equal("0", (string)Respuesta(servicio.ValidaFolioEnEspera("FNE1")).Attribute("Codigo"));

        XElement respuesta = Respuesta(servicio.GuardaNotaVentaEnEspera("<DATOS>" + Linea("NE1", "PZA", "2", "10.44", "FNE1") +
            Linea("NE1EXTRA", "PZA", "1", "11.60", "FNE1") + Linea("87001", "PZA", "1", "12.00", "FNE1") + Linea("NE1", "KG", "1", "10.44", "FNE1") + "</DATOS>"));

        Assert.Equal("0", (string)respuesta.Attribute("Codigo"));
        Assert.Equal("Venta guardada.", (string)respuesta.Attribute("Mensaje"));
        // Trace: the first line is 2 × 10.44 = 20.88 with a 10% discount against 11.60. The other
        // lines keep their price with 0 discount, including the KG line, though NE1 has no KG
        // unit. Every row's IMPORTE_VEN is the note total, 20.88 + 12.00 + 11.60 + 10.44 = 54.92.
        Assert.Equal("NE1,20.88,10.00,54.92|NE1,12.00,0.00,54.92|NE1,11.60,0.00,54.92|NE1,10.44,0.00,54.92", Sql(
            "SELECT GROUP_CONCAT(CONCAT_WS(',', COD1_ART, ROUND(IMPORTE, 2), ROUND(POR_DES, 2), ROUND(IMPORTE_VEN, 2)) " +
            "ORDER BY IMPORTE DESC SEPARATOR '|') FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'FNE1'"));
        // IMP1_ART holds the tax rate of code 1, not an amount.
        Assert.Equal("16.0000", Sql("SELECT MAX(IMP1_ART) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'FNE1'").ToString());

        respuesta = Respuesta(servicio.ValidaFolioEnEspera("FNE1"));
        Assert.Equal("1", (string)respuesta.Attribute("Codigo"));
        Assert.Equal("Código ya utilizado.", (string)respuesta.Attribute("Mensaje"));
    }

    [Fact]
    public void NotaVentaEnEsperaWithALineThatFailsIsNotSaved()
    {
        Articulo("NF1", "Leche", "", 0, null, null);

        // NFNADA does not exist, so the whole note is refused and none of its lines is stored, not
        // even the valid first one. Only the mismatch with the success message is checked.
        XElement respuesta = Respuesta(servicio.GuardaNotaVentaEnEspera("<DATOS>" + Linea("NF1", "PZA", "1", "11.60", "FNF1") +
            Linea("NFNADA", "PZA", "1", "11.60", "FNF1") + Linea("NF1", "PZA", "1", "11.60", "FNF1") + "</DATOS>"));

        Assert.Equal("1", (string)respuesta.Attribute("Codigo"));
        Assert.NotEqual("Venta guardada.", (string)respuesta.Attribute("Mensaje"));
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'FNF1'"));
    }

    [Fact]
    public void NotaVentaEnEsperaOfApplication63IsRefusedByTheLicenceServer()
    {
        // An Aplicacion element with id 63 makes the service check the licence before saving
        // anything.
        string xml = "<DATOS><Aplicacion id=\"63\"/>" + Linea("NL1", "PZA", "1", "11.60", "FNL1") + "</DATOS>";
        Articulo("NL1", "Pan", "", 0, null, null);
        Sql("DELETE FROM tblservicioselec;");

        // With tblservicioselec empty, the service has no user to send for the check.
        Assert.Equal("No existe usuario definido.", (string)Respuesta(servicio.GuardaNotaVentaEnEspera(xml)).Attribute("Mensaje"));

        Sql("INSERT INTO tblservicioselec VALUES ('tienda1');");
        XElement respuesta = Respuesta(servicio.GuardaNotaVentaEnEspera(xml));

        // With a user present, the licence server's refusal comes back as Codigo 1 and " Servicio
        // no asignado.", leading space included, and nothing is saved.
        Assert.Equal("1", (string)respuesta.Attribute("Codigo"));
        Assert.Equal(" Servicio no asignado.", (string)respuesta.Attribute("Mensaje"));
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO = 'FNL1'"));
    }

    [Fact]
    public void NotaDeVentaIsSentThenPaid()
    {
        // The note goes to the remote note server, and its folio, beginning with NV, comes back in
        // Folio; paying that folio then succeeds.
        XElement respuesta = Respuesta(servicio.GuardaNotaDeVenta("<DATOS>" + Linea("NV1", "PZA", "1", "11.60", "FNV1") + "</DATOS>"));

        Assert.Equal("0", (string)respuesta.Attribute("Codigo"));
        Assert.StartsWith("NV", (string)respuesta.Attribute("Folio"));
        Assert.Equal("0", (string)Respuesta(servicio.PagoNotaDeVenta("<DATOS/>", (string)respuesta.Attribute("Folio"))).Attribute("Codigo"));
    }

    [Fact]
    public void PagoNotaDeVentaOfAnUnknownNoteFails()
    {
        // The remote server's fault message comes back inside Respuesta with Codigo 1, not as a
        // fault to the caller.
        XElement respuesta = Respuesta(servicio.PagoNotaDeVenta("<DATOS/>", "NV-NUNCA"));

        Assert.Equal("1", (string)respuesta.Attribute("Codigo"));
        Assert.Equal("No existe la nota de venta NV-NUNCA.", (string)respuesta.Attribute("Mensaje"));
    }

    [Fact]
    public void GeneraFolioReferenciaGivesANewFolioEachCall()
    {
        XElement primera = Respuesta(servicio.GeneraFolioReferencia());
        XElement segunda = Respuesta(servicio.GeneraFolioReferencia());

        Assert.Equal("0", (string)primera.Attribute("Codigo"));
        Assert.NotEqual("", (string)primera.Attribute("Folio"));
        // Two calls in a row must give different, non-empty folios.
        Assert.NotEqual((string)primera.Attribute("Folio"), (string)segunda.Attribute("Folio"));
    }

    [Fact]
    public void ValidarGivesTheCompany()
    {
        // Columns are filled by position; the last one, the image, is NULL and is not checked.
        Sql("DELETE FROM tblEmpresa; INSERT INTO tblEmpresa VALUES (1, 'Tienda Uno', 'Av. Juarez', 'Centro', '10', 'B', '06000', 'TUN010101AAA', NULL);");

        XElement respuesta = Respuesta(servicio.Validar());

        Assert.Equal(new[] { "0", "Tienda Uno", "Av. Juarez", "Centro", "10", "B", "06000", "TUN010101AAA" },
                     new[] { "Codigo", "Nombre", "Domicilio", "Colonia", "Numero", "NumeroInt", "CP", "RFC" }.Select(a => (string)respuesta.Attribute(a)));
    }

    [Fact]
    public void CatArticulosSinceADateWithEachFlag()
    {
        // Relative to FECHA, CA1 and CA4 changed after it and CA2 and CA3 before. CA1 and CA3 have
        // ART_PAQ 1, and CA4 gets COD_TIPO 2 below.
        Articulo("CA1", "Combo", "", 1, "2029-01-10", null);
        Articulo("CA2", "Viejo", "", 0, "2020-01-10", null);
        Articulo("CA3", "Receta vieja", "", 1, "2020-01-10", null);
        Articulo("CA4", "Servicio", "", 0, "2029-01-10", null);
        Sql("UPDATE tblCatArticulos SET COD_TIPO = 2 WHERE COD1_ART = 'CA4';" +
            "INSERT INTO tblUndCosPreArt (COD1_ART, COD_UND, EQV_UND, PRE_UND, PRE_IVA) VALUES ('CA1', 'CJA', 6, 60, 69.6);" +
            "DELETE FROM tblcatunidades; INSERT INTO tblcatunidades VALUES ('PZA', 0), ('CJA', 0);" +
            "INSERT INTO tblCodArticuloExtra VALUES ('CA1', 'CA1EXTRA', 1); INSERT INTO tblSegmentables VALUES ('CA1', 'PZA', 'S1');" +
            "INSERT INTO tblArtiProveedor (COD1_ART, COD_PROV, DIAS_ENTR) VALUES ('CA1', 'P1', 3);" +
            "INSERT INTO tblEncPaquetes (COD1_PAQ, DES1_PAQ, MIN_PREP) VALUES ('CA1', 'Combo', 5);" +
            "INSERT INTO tblRenPaquetes (COD1_PAQ, CAN_ART, COD1_ART) VALUES ('CA1', 2, 'CA2');" +
            "INSERT INTO tblModificadores (COD_PAQ, COD_ART, TIPO_MOD) VALUES ('CA1', 'CA2', 1);");
        // Keeps only CA articles, since other tests' rows share the same tables.
        Func<string, XElement[]> catalogo = banderas => XElement.Parse(servicio.CatArticulos("<DATOS><ARTICULO FECHA=\"2029-01-01\" " + banderas + "/></DATOS>"))
            .Elements("Articulos").Where(a => ((string)a.Element("Generales_de_Articulo").Attribute("codigo")).StartsWith("CA")).ToArray();

        // With PRO_ART, PAQUETE and PRECIOCAT only CA1 is expected. It carries its extra code,
        // both unit prices with taxes, supplier P1 and the three package parts, but no Segmento.
        XElement[] articulos = catalogo("PRO_ART=\"1\" PAQUETE=\"1\" PRECIOCAT=\"1\"");
        XElement articulo = articulos.Single();
        Assert.Equal("CA1EXTRA", (string)articulo.Element("Codigo_alterno").Attribute("codigo_alterno"));
        Assert.Equal(new[] { "11.6000", "69.6000" }, articulo.Elements("Unidades_Articulo").Select(u => (string)u.Attribute("precioimp_unidad")));
        Assert.Equal("P1", (string)articulo.Element("Proveedores_por_Articulo").Attribute("proveedor_art"));
        Assert.Equal(new[] { "Generales_Paquete", "Componentes_Paquete", "Modificadores" },
                     articulo.Element("Paquetes").Elements().Select(e => e.Name.LocalName));
        Assert.Null(articulo.Element("Segmento"));

        // With TPAQUETE, UNDBASE and SEGMENTABLE the list grows to CA1, CA3 and CA4. CA1 then
        // shows only its base unit, with "N" as precioimp_unidad, plus segment S1, no supplier and
        // an empty Paquetes.
        articulos = catalogo("TPAQUETE=\"1\" UNDBASE=\"1\" SEGMENTABLE=\"1\"");
        Assert.Equal(new[] { "CA1", "CA3", "CA4" }, articulos.Select(a => (string)a.Element("Generales_de_Articulo").Attribute("codigo")));
        articulo = articulos[0];
        Assert.Equal(new[] { "N" }, articulo.Elements("Unidades_Articulo").Select(u => (string)u.Attribute("precioimp_unidad")));
        Assert.Contains(articulo.Elements("Segmento"), e => (string)e.Attribute("codigo_segmento") == "S1");
        Assert.Null(articulo.Element("Proveedores_por_Articulo"));
        Assert.Empty(articulo.Element("Paquetes").Elements());
    }

    [Fact]
    public void CatArticulosOfGivenGroups()
    {
        Articulo("GR1", "En grupo", "", 0, "2028-01-10", null);
        Articulo("GR2", "Grupo sin cambios", "", 0, "2020-01-10", null);
        Articulo("GR3", "Sin grupo", "", 0, "2028-01-10", null);
        // GR1 and GR3 changed after FECHA and GR2 before it; GR1 is in group 81, GR2 in 82, and
        // GR3 in none.
        Sql("INSERT INTO tblGpoArticulos VALUES ('GR1', 'G81', 81), ('GR2', 'G82', 82);" +
            "INSERT INTO tblAgrupacionArt VALUES ('G81', 'Bebidas'); INSERT INTO tblCatAgrupacionArt VALUES (81, 'Abarrotes', 0, 0, 0);");
        Func<string, string[]> codigos = grupos => XElement.Parse(servicio.CatArticulos("<DATOS><ARTICULO FECHA=\"2028-01-01\"/>" + grupos + "</DATOS>"))
            .Elements("Articulos").Select(a => (string)a.Element("Generales_de_Articulo").Attribute("codigo")).ToArray();

        // Listing groups 81 and 82 is expected to give GR1 alone, and group 82 alone to give GR2;
        // GR3 appears in neither.
        Assert.Equal(new[] { "GR1" }, codigos("<ARTAGRUPACION COD_AGR=\"81\"/><ARTAGRUPACION COD_AGR=\"82\"/>"));
        Assert.Equal(new[] { "GR2" }, codigos("<ARTAGRUPACION COD_AGR=\"82\"/>"));
    }

    [Fact]
    public void CatalogoBasculaGivesScaleCodesAndPrices()
    {
        Articulo("301", "Jamon", "", 0, "2030-01-10", null);
        Articulo("7501234500001", "Queso", "", 0, "2030-01-10", null);
        Sql("DELETE FROM tblcatunidades; INSERT INTO tblcatunidades VALUES ('PZA', 0), ('CJA', 0); INSERT INTO tblprecvolum VALUES ('301', 'PZA', 5, 10.5);" +
            "INSERT INTO tblCodArticuloExtra VALUES ('301', '2000301000001', 1), ('301', '2000301000002', 2);");

        XElement catalogo = XElement.Parse(servicio.CatalogoBascula("<DATOS><ARTICULO FECHA=\"2030-01-01\"/></DATOS>"));
        // Entries are found by codigo, which for scale entries is the scale code, so Single fails
        // if any code is listed twice.
        Func<object, XElement> articulo = codigo => catalogo.Elements("Articulos").Single(a => (string)a.Element("Generales_de_Articulo").Attribute("codigo") == codigo.ToString());
        string[] bascula = Sql("SELECT GROUP_CONCAT(COD_BASCULA ORDER BY CODART_EXTRA) FROM tblRelArticuloBascula WHERE COD_ART = '301'").ToString().Split(',');
        object extra = Sql("SELECT CODART_EXTRA FROM tblCodArticuloExtra WHERE COD_ART = '7501234500001'");

        // 301's two extra codes each get a five-digit scale code starting with 8. The codes are
        // numbered consecutively in CODART_EXTRA order, and each is listed as its own article
        // whose EAN13 is that extra code.
        Assert.Matches("^8[0-9]{4}$", bascula[0]);
        Assert.Equal((int.Parse(bascula[0]) + 1).ToString(), bascula[1]);
        Assert.Equal("2000301000001", (string)articulo(bascula[0]).Element("Generales_de_Articulo").Attribute("EAN13"));
        Assert.Equal("2000301000002", (string)articulo(bascula[1]).Element("Generales_de_Articulo").Attribute("EAN13"));
        // The volume price seeded for 301 is expected on the entry of its second scale code.
        Assert.Equal("10.5000", (string)articulo(bascula[1]).Element("PreciosPorVolumen").Attribute("Price"));
        Assert.Equal("11.60", (string)articulo("301").Element("Unidades_Articulo").Attribute("precioimp_unidad"));
        // 7501234500001 instead gets a new five-digit extra code starting with 9. It is listed
        // under that code, with its own code as EAN13 and the unit price without taxes.
        Assert.Matches("^9[0-9]{4}$", extra.ToString());
        Assert.Equal("10.00", (string)articulo(extra).Element("Unidades_Articulo").Attribute("precio_unidad"));
        Assert.Equal("7501234500001", (string)articulo(extra).Element("Generales_de_Articulo").Attribute("EAN13"));
    }

    [Fact]
    public void CatalogoBasculaNumbersNewCodesAfterTheLastOnesOnce()
    {
        Articulo("302", "Salami", "", 0, "2031-01-10", null);
        Articulo("SB1", "Pan", "", 0, "2031-01-10", null);
        Articulo("SB2", "Bolillo", "", 0, "2031-01-10", null);
        // Existing codes set the next numbers. The highest scale code, 88412, belongs to another
        // article. SB1 already has 99517, and SB2 has an extra code with ORDEN_COD 3.
        Sql("INSERT INTO tblCodArticuloExtra VALUES ('302', '2000302000001', 1), ('SB1', '99517', 4), ('SB2', 'SB2EXTRA', 3);" +
            "INSERT INTO tblRelArticuloBascula VALUES ('OTRO', '2000999000001', '88412');");
        string xml = "<DATOS><ARTICULO FECHA=\"2031-01-01\"/></DATOS>";

        // Two runs, to show that codes are added once and not again on the second run.
        servicio.CatalogoBascula(xml);
        servicio.CatalogoBascula(xml);

        // 302 gets the code after the highest one, 88413. SB1 keeps only 99517, and SB2 gets 99518
        // appended with ORDEN_COD 4.
        Assert.Equal("88413", Sql("SELECT GROUP_CONCAT(COD_BASCULA) FROM tblRelArticuloBascula WHERE COD_ART = '302'"));
        Assert.Equal("99517", Sql("SELECT GROUP_CONCAT(CODART_EXTRA) FROM tblCodArticuloExtra WHERE COD_ART = 'SB1'"));
        Assert.Equal("SB2EXTRA,99518|4", Sql("SELECT CONCAT(GROUP_CONCAT(CODART_EXTRA ORDER BY ORDEN_COD), '|', MAX(ORDEN_COD)) FROM tblCodArticuloExtra WHERE COD_ART = 'SB2'"));
    }

    [Fact]
    public void EnvioDeAlertaStoresTheAlert()
    {
        // Box 801 supplies DES_CAJ. ULT_SURTIDO is expected to be the latest RMER entry for AL1,
        // ignoring the later OTRO one.
        Sql("INSERT INTO tblCajas VALUES (801, 'Caja 801', 4, 0);" +
            "INSERT INTO tblgralalmacen VALUES ('AL1', 'RMER', '2026-12-01', '09:30:00'), ('AL1', 'RMER', '2026-12-10', '08:00:00'), ('AL1', 'OTRO', '2026-12-12', '08:00:00');");

        string respuesta = servicio.EnvioDeAlerta("{\"Caja\":\"801\",\"Almacen\":\"AL1\",\"Fecha\":\"2026-12-14\",\"Hora\":\"10:15:00\",\"Nombre_Ubicacion\":\"Pasillo 3\",\"Ubicacion\":\"P3-A\"}");

        // The reply is JSON with Codigo 0 and an empty Mensaje, and the alert is stored as NO
        // ATENDIDA.
        Assert.Equal("{\"Codigo\":\"0\",\"Mensaje\":\"\"}", respuesta);
        Assert.Equal("NO ATENDIDA|Caja 801|2026-12-14 10:15:00|2026-12-10 08:00:00|Pasillo 3|P3-A", Sql(
            "SELECT CONCAT_WS('|', ESTATUS, DES_CAJ, FEC_ALERTA, ULT_SURTIDO, NOM_UBI, UBI_ALERTA) FROM tblAlertasPOS WHERE COD_ALM = 'AL1'"));
        // Unparsable JSON gives Codigo 2, with Json.NET's error text in Mensaje.
        Assert.StartsWith("{\"Codigo\":\"2\",\"Mensaje\":\"Unexpected character", servicio.EnvioDeAlerta("no es json"));
    }
}

