using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Data;
using System.Drawing;
using System.Configuration;
using System.Security.Cryptography;
using PS_ControlPrecios;
using Newtonsoft.Json;

/// <summary>
/// Each operation creates its own clsBaseDatos and XmlDocument per call, so only the static fields
/// below outlive a single request and are seen by all instances and threads.
/// </summary>
public class Service : IService
{
    /// <summary>
    /// Set to "36" by ValidaServicio each time it reads a Valida element from the remote validation
    /// reply.
    /// </summary>
    internal static string idAPP = "";
    /// <summary>
    /// Holds the Vigencia text from the last validation reply; Valida empties it before each check,
    /// and ValidaServicio refills it from the reply.
    /// </summary>
    internal static string fechaVigencia = "";
    /// <summary>
    /// Holds the Estatus text from the last validation reply; ValidaServicio treats "1" as an
    /// assigned service and any other value as not assigned.
    /// </summary>
    internal static string estatus = "";    
    /// <summary>
    /// Lock object for Articulo, so that only one article lookup, and the log writing it triggers,
    /// runs at a time in the process.
    /// </summary>
    private static readonly object candado = new object();
    /// <summary>
    /// Time at which escribe stops appending to the current log file and starts a new one; it is
    /// set to one hour after the file is named.
    /// </summary>
    private static DateTime hora;


    /// <summary>
    /// Checks the user in tblUsuarios, compares the password with the decoded PASS1_USU, rejects
    /// status 9, and lets user types 0 and 1 through directly; any other type must be a seller in
    /// tblvendedores whose type equals tipoVendedor and whose COD_STS is "1". The reply is
    /// &lt;DATOS&gt; holding a Usuario element on success plus a Mensaje element whose Id is "0"
    /// for success and "1" otherwise.
    /// </summary>
    public string Login(string usuario, string password, string tipoVendedor)
    {
        clsBaseDatos bd = new clsBaseDatos();
        // Starts as "1" (denied); only the two success branches below change it to "0", so any
        // path that falls through returns a denial with the message set on that path.
        string valor = "1";
        string Mensaje = "";
        // Only the first row is used; TextoSql doubles single quotes so a user name such as a'b
        // still forms a valid literal.
        DataTable tabla = bd.datatableBD("SELECT * FROM tblUsuarios WHERE COD_USU = '" + TextoSql(usuario) + "'");
        DataTable tablaVendedor;
        if (tabla.Rows.Count > 0)
        {

            // A stored value that is not valid Base64 makes Convert.FromBase64String throw, and
            // since Login has no catch block the exception reaches the caller instead of a Mensaje
            // reply.
            if (password == Base64Decode(tabla.Rows[0]["PASS1_USU"].ToString()))
            {

                // Status "9" blocks the login; the message then appends the lower-cased
                // description of that status code read from tblStatUsuarios.
                if (tabla.Rows[0]["ESTATUS"].ToString() != "9")
                {

                    // Types 0 and 1 are accepted without the seller checks; every other type needs
                    // a matching seller row.
                    if (tabla.Rows[0]["TIP_USU"].ToString() == "0" || tabla.Rows[0]["TIP_USU"].ToString() == "1")
                    {
                        valor = "0";
                    }
                    else
                    {
                        // Only the first seller row for the user is checked.
                        tablaVendedor = bd.datatableBD("SELECT COD_TIP, COD_STS FROM tblvendedores WHERE COD_USU = '" + TextoSql(usuario) + "'");

                        if (tablaVendedor.Rows.Count > 0)
                        {

                            // Compared as text, so a stored "01" does not match a requested "1".
                            if (tablaVendedor.Rows[0]["COD_TIP"].ToString() == tipoVendedor)
                            {

                                if (tablaVendedor.Rows[0]["COD_STS"].ToString() == "1")
                                {
                                    valor = "0";
                                }
                                else
                                { Mensaje = "El vendedor cancelado."; }
                            }
                            else
                            { Mensaje = "Tipo de vendedor no permitido."; }
                        }
                        else
                        { Mensaje = "El usuario no es vendedor."; }
                    }
                }
                else
                { Mensaje = "El usuario se encuentra " + bd.stringValor("SELECT DES_EST FROM tblStatUsuarios WHERE COD_EST = " + tabla.Rows[0]["ESTATUS"].ToString()).ToLower(); }
            }
            else
            { Mensaje = "El password no es correcto."; }

        }
        else
        { Mensaje = "El usuario no existe."; }

        XmlDocument Datos = new XmlDocument();
        Datos.LoadXml("<DATOS></DATOS>");

        // valor is "0" only when a user row exists and its status is not "9", so the Estatus
        // attribute written here is always "1" on this path.
        if (valor == "0" && tabla.Rows.Count > 0)
        {
            XmlElement usuarios = Datos.CreateElement("Usuario");
            usuarios.SetAttribute("Estatus", (tabla.Rows[0]["ESTATUS"].ToString() != "9" ? "1" : "0"));
            usuarios.SetAttribute("Tipo", tabla.Rows[0]["TIP_USU"].ToString());
            usuarios.SetAttribute("Nombre", tabla.Rows[0]["NOM_USU"].ToString());
            Datos.DocumentElement.AppendChild(usuarios);
        }

        // The Mensaje element is appended on every path; on success its Descripcion is empty and
        // Id is "0".
        XmlElement xRespuesta = Datos.CreateElement("Mensaje");
        xRespuesta.SetAttribute("Id", valor);
        xRespuesta.SetAttribute("Descripcion", Mensaje);
        Datos.DocumentElement.AppendChild(xRespuesta);

        // InnerXml of the document is the root markup itself, for example <DATOS><Usuario
        // Estatus="1" Tipo="0" Nombre="..."/><Mensaje Id="0" Descripcion=""/></DATOS>.
        return Datos.InnerXml;
    }

    /// <summary>
    /// Resolves the scanned text to an article, prices it, reports stock converted to the priced
    /// unit, attaches an image as text and logs the request and response. The reply is
    /// &lt;DATOS&gt; with a Mensaje msn element and one Articulo element per matched catalog row.
    /// </summary>
    public string Articulo(string articulo, string almacen)
    {
        ///Validación Concurrencia
        lock (candado)
        {
            // Setting es-MX on the thread fixes how decimals are parsed by Convert.ToDecimal and
            // printed by ToString below; es-MX uses a period as the decimal separator.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-MX", false);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX", false);

            clsBaseDatos bd = new clsBaseDatos();


            string queryBD = "";
            string codigoArticulo = "";
            string precioMasIva = "";
            string Mensaje = "";
            XmlDocument Precio = new XmlDocument();

            DataTable tabla = new DataTable();
            DataTable conxCodigoBarra = new DataTable();

            try
            {
                // Lookup order is barcode in tblUndCosPreArt first, then the main code in
                // tblCatArticulos, then an alternate code in tblCodArticuloExtra; a barcode hit
                // also fixes the unit and its equivalence used later.
                conxCodigoBarra = bd.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD_BARRAS = '" + TextoSql(articulo) + "'");
                if (conxCodigoBarra.Rows.Count > 0)
                {
                    codigoArticulo = conxCodigoBarra.Rows[0]["COD1_ART"].ToString();
                    tabla = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + codigoArticulo + "'");
                }
                else
                {
                    // Reached only when no unit row carries this text as a barcode, so
                    // conxCodigoBarra stays empty and the base-unit path is taken below.
                    tabla = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + TextoSql(articulo) + "'");
                    if (tabla.Rows.Count == 0)
                    {
                        // An empty result leaves tabla without rows, which leads to the "No existe
                        // el artículo" reply.
                        codigoArticulo = bd.stringValor("SELECT COD_ART FROM tblCodArticuloExtra WHERe CODART_EXTRA = '" + TextoSql(articulo) + "';");
                        if (codigoArticulo.Length > 0)
                        {
                            tabla = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + codigoArticulo + "'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception only records its text here; the finally block still builds the
                // reply, and if no rows were found the text is replaced by the not-found message.
                Mensaje = ex.Message;
            }
            finally
            {

                // The reply is built in finally so it is produced whether or not the lookups
                // threw.
                if (tabla.Rows.Count > 0)
                {
                    DevuelvePrecios DP = new DevuelvePrecios();
                    decimal cantidad;
                    DataTable unidadBase;
                    string precio = "";
                

                    // At this point Mensaje holds only an exception text from the lookups,
                    // normally empty, and is placed in the msn attribute.
                    Precio.LoadXml("<DATOS><Mensaje msn=\"" + Mensaje + "\"/></DATOS>");
                
                    // Lookups are by a single code, so there is normally one row; each row still
                    // becomes its own Articulo element.
                    foreach (DataRow row in tabla.Rows)
                    {

                        XmlElement xArticulo = Precio.CreateElement("Articulo");                                                          
                   
                        // Default divisor for stock; both branches overwrite it with the unit's
                        // equivalence.
                        cantidad = 1m;
                        // Barcode path: the price and unit come from the unit row the barcode
                        // belongs to.
                        if (conxCodigoBarra.Rows.Count > 0)
                        {
                            // The price properties read right after this call are the results used
                            // in the reply; the same literal arguments are passed on both paths,
                            // only the unit differs.
                            DP.DevuelvePrecio(clsBaseDatos.cxnBD, ref precio, row["COD1_ART"].ToString(), 1m,
                                   conxCodigoBarra.Rows[0]["COD_UND"].ToString(), 1, 0m, false, true);

                            xArticulo.SetAttribute("Precio", DP.PrecioConImpuestos.ToString());
                            xArticulo.SetAttribute("Unidad", conxCodigoBarra.Rows[0]["COD_UND"].ToString());
                            xArticulo.SetAttribute("PrecioArt", DP.PrecioSinImpuestos.ToString());
                            xArticulo.SetAttribute("PrecioNormal", DP.PrecioAntesDeOferta.ToString());
                            // Prefixing "0" lets an empty EQV_UND parse as 0 and leaves numbers
                            // unchanged, so "12" becomes "012" and parses as 12.
                            cantidad = Convert.ToDecimal("0" + conxCodigoBarra.Rows[0]["EQV_UND"].ToString());

                            // This text goes only to the log; the leading "1" or "2" shows which
                            // path produced the price.
                            precioMasIva = "1 Precio " + DP.PrecioConImpuestos.ToString() + Environment.NewLine +
                                              "  PrecioArt " + DP.PrecioSinImpuestos.ToString() + Environment.NewLine +
                                              "  PrecioNormal " + DP.PrecioAntesDeOferta.ToString() + Environment.NewLine;
                        }
                        else
                        {
                            // Base-unit path: the unit with equivalence 1 is used, so the article
                            // needs such a row; Rows[0] throws if none exists, and this code runs
                            // inside finally.
                            queryBD = "SELECT * FROM tblUndCosPreArt WHERE COD1_ART = '" + row["COD1_ART"].ToString() + "' AND EQV_UND=1;";
                            unidadBase = bd.datatableBD(queryBD);
                            DP.DevuelvePrecio(clsBaseDatos.cxnBD, ref precio, row["COD1_ART"].ToString(), 1m,
                                   unidadBase.Rows[0]["COD_UND"].ToString(), 1, 0m, false, true);

                            xArticulo.SetAttribute("Precio", DP.PrecioConImpuestos.ToString());
                            xArticulo.SetAttribute("Unidad", unidadBase.Rows[0]["COD_UND"].ToString());
                            xArticulo.SetAttribute("PrecioArt", DP.PrecioSinImpuestos.ToString());
                            xArticulo.SetAttribute("PrecioNormal", DP.PrecioAntesDeOferta.ToString());
                            // On this path the equivalence is 1, so stock is reported in base
                            // units.
                            cantidad = Convert.ToDecimal("0" + unidadBase.Rows[0]["EQV_UND"].ToString());

                            precioMasIva = "2 Precio " + DP.PrecioConImpuestos.ToString() + Environment.NewLine +
                                              "  PrecioArt " + DP.PrecioSinImpuestos.ToString() + Environment.NewLine +
                                              "  PrecioNormal " + DP.PrecioAntesDeOferta.ToString() + Environment.NewLine;
                        }
                                                     
                        queryBD = "";
                    
                        // A given warehouse reads that warehouse's stock; an empty one sums stock
                        // over warehouses of type COD_TIP=1, the same set Almacenes lists.
                        if (almacen.Length > 0)
                        {
                            queryBD = "SELECT EXI_ALM FROM tblExiPorAlmacen WHERE COD1_ART = '" + row["COD1_ART"].ToString() + "' AND COD_ALM = '" + TextoSql(almacen) + "';";
                        }
                        else
                        {
                            queryBD = "SELECT  SUM(EXI_ALM) FROM tblExiPorAlmacen as a INNER JOIN tblcatalmacenes as b ON a.COD_ALM = b.COD_ALM WHERE b.COD_TIP=1 AND a.COD1_ART = '" + row["COD1_ART"].ToString() + "';";
                        }
                        string existencia = bd.stringValor(queryBD);
                        // An empty result, such as SUM over no rows, is treated as zero.
                        decimal exis = Convert.ToDecimal((existencia.Length==0) ? "0" : existencia);
                        // Stock is stored in base units and divided by the unit equivalence; 30
                        // pieces with a box of EQV_UND 12 reports 2.5 boxes. A zero divisor throws
                        // DivideByZeroException.
                        exis = exis / cantidad;
                        // Rounded to three decimals; zero or negative stock is shown as "--".
                        xArticulo.SetAttribute("Existencia", exis > 0 ? Math.Round(exis, 3).ToString() : "--");
                                        
                        xArticulo.SetAttribute("Codigo", row["COD1_ART"].ToString());
                        xArticulo.SetAttribute("Descripcion", row["DES1_ART"].ToString());
                        //validacion de la ruta de la imagen del artculo y empresa sino le asigan uno defaule.
                        try
                        {
                            // Image precedence: the file named in ARCHIVO, then IMGBIT_ART, then
                            // the company image, then imgDefault.
                            if (row["ARCHIVO"].ToString().Length > 0)
                            {
                                Image imagen;
                                byte[] imgByte;

                                // Image.FromFile keeps the file open until Dispose, so the image
                                // is disposed right after it is converted to bytes.
                                imagen = Image.FromFile(row["ARCHIVO"].ToString());
                                imgByte = this.ImagenABytes(imagen);
                                imagen.Dispose();
                                if (Convert.ToBase64String(imgByte) != "System.Byte[]")
                                {
                                    xArticulo.SetAttribute("Imagen", Convert.ToBase64String(imgByte));
                                }
                                else
                                {
                                    xArticulo.SetAttribute("Imagen", imgDefault);
                                }
                            }
                            else
                            {
                                if (row["IMGBIT_ART"].ToString().Length > 0)
                                {
                                    // On MySQL the column is read again with CAST to UTF-8 text,
                                    // because ToString on a byte array column yields the type name
                                    // "System.Byte[]" rather than its contents.
                                    if (clsBaseDatos.tipo == "MySQL")
                                    {
                                        queryBD = "SELECT CAST( IMGBIT_ART AS CHAR(1000000) CHARACTER SET utf8) FROM tblCatArticulos WHERE COD1_ART = '" + row["COD1_ART"].ToString() + "';";
                                        string imagenComoTexto = bd.stringValor(queryBD);
                                        if (imagenComoTexto.Length > 0 && imagenComoTexto != "System.Byte[]")
                                        {
                                            xArticulo.SetAttribute("Imagen", imagenComoTexto);
                                        }
                                        else
                                        {
                                            // Fallback to the image of company 1 when the
                                            // article's stored text is empty or is just the type
                                            // name.
                                            queryBD = "SELECT CAST(IMGBIT_EMPRESA AS CHAR(1000000) CHARACTER SET utf8) FROM tblempresa WHERE COD_EMPRESA=1;";
                                            imagenComoTexto = bd.stringValor(queryBD);
                                            if (imagenComoTexto.Length > 0 && imagenComoTexto != "System.Byte[]")
                                            {
                                                xArticulo.SetAttribute("Imagen", imagenComoTexto);
                                            }
                                            else
                                            {
                                                xArticulo.SetAttribute("Imagen", imgDefault);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // On other engines the column's ToString is used directly;
                                        // when it yields "System.Byte[]" the company image is
                                        // tried instead.
                                        if (row["IMGBIT_ART"].ToString() != "System.Byte[]")
                                        {
                                            xArticulo.SetAttribute("Imagen", row["IMGBIT_ART"].ToString());
                                        }
                                        else
                                        {
                                            queryBD = "SELECT IMGBIT_EMPRESA FROM tblempresa WHERE COD_EMPRESA=1;";
                                            string imagenComoTexto = bd.stringValor(queryBD);
                                            if (imagenComoTexto.Length > 0 && imagenComoTexto != "System.Byte[]")
                                            {
                                                xArticulo.SetAttribute("Imagen", imagenComoTexto);
                                            }
                                            else
                                            {
                                                xArticulo.SetAttribute("Imagen", imgDefault);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    xArticulo.SetAttribute("Imagen", imgDefault);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the image steps, such as a missing or unreadable
                            // file, only swaps in the default image; the rest of the Articulo
                            // element is kept.
                            xArticulo.SetAttribute("Imagen", imgDefault);
                        }

                        Precio.DocumentElement.AppendChild(xArticulo);
                    }
                }
                else
                {
                    // Reply when no catalog row matched; any exception text captured above is
                    // replaced by this message.
                    Mensaje = "No existe el artículo";
                    Precio.LoadXml("<DATOS><Mensaje msn=\"" + Mensaje + "\"/></DATOS>");
                }
            }

            // Request and response are logged as entries 1 and 2, while candado is still held, so
            // entries from concurrent lookups do not interleave.
            escribe(1, "Articulo= " + articulo + " Almacen= " + almacen);
            escribe(2, precioMasIva + Environment.NewLine + Environment.NewLine + Precio.InnerXml);
            return Precio.InnerXml;
        }
    }

    /// <summary>
    /// ImageConverter turns the Image into an encoded byte array, which Articulo then
    /// Base64-encodes for the Imagen attribute.
    /// </summary>
    byte[] ImagenABytes(Image x)
    {
        ImageConverter _imageConverter = new ImageConverter();
        return (byte[])_imageConverter.ConvertTo(x, typeof(byte[]));
    }

    /// <summary>
    /// Lists registers with VEN_CAJ = 4 as Caja elements with Codigo and Descripcion; the Mensaje
    /// element is empty unless none were found or the query failed.
    /// </summary>
    public string Cajas()
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";

        XmlDocument xCaja = new XmlDocument();

        DataTable tabla = new DataTable();
        try
        {
            // The VEN_CAJ = 4 filter is shared with CajasEntrar and CajasCerrar but not with
            // ValidaCajas.
            tabla = bd.datatableBD("SELECT * FROM tblCajas WHERE VEN_CAJ = 4;");
            if (tabla.Rows.Count == 0)
            {
                Mensaje = "No hay cajas para desplegar.";
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {
            // Built in finally: after an exception tabla is still the empty DataTable created
            // above, so only the message is returned.
            xCaja.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");

            foreach (DataRow item in tabla.Rows)
            {
                XmlElement caja = xCaja.CreateElement("Caja");
                caja.SetAttribute("Codigo", item["COD_CAJ"].ToString());
                caja.SetAttribute("Descripcion", item["DES_CAJ"].ToString());

                xCaja.DocumentElement.AppendChild(caja);
            }
        }
        return xCaja.InnerXml;
    }

    /// <summary>
    /// Claims a register: Estatus "2" when it does not exist or the query failed, "1" when its
    /// USO_CAJ was "0" and is now set to 1, and "0" when USO_CAJ already held another value. The
    /// local estatus hides the static field of the same name.
    /// </summary>
    public string CajasEntrar(string idCaja)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";
        string estatus = "";
        XmlDocument xCaja = new XmlDocument();

        DataTable tabla = new DataTable();
        try
        {
            // NumeroSql turns a non-numeric id into NULL, and COD_CAJ=NULL matches no row, so an
            // id like "x" yields "No existe la caja." with Estatus "2".
            tabla = bd.datatableBD("SELECT * FROM tblCajas WHERE VEN_CAJ = 4 AND COD_CAJ=" + NumeroSql(idCaja) + ";");
            if (tabla.Rows.Count == 0)
            {
                Mensaje = "No existe la caja.";
                estatus = "2";
            }
            else
            {
                // USO_CAJ "0" is the only value that leads to the update; the message sent with it
                // is "Caja en uso.".
                if (tabla.Rows[0]["USO_CAJ"].ToString() == "0")
                {
                    Mensaje = "Caja en uso.";
                    estatus = "1";
                    // The read above and this update are separate statements; the update sets
                    // USO_CAJ to 1 for the same register.
                    bd.ejecuta("UPDATE tblCajas SET USO_CAJ = 1 WHERE VEN_CAJ = 4 AND COD_CAJ=" + NumeroSql(idCaja) + ";");
                }
                else { estatus = "0"; }
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
            estatus = "2";
        }
        finally
        {
            // Exactly one Caja element is appended on every path, carrying the status code chosen
            // above.
            xCaja.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");
            XmlElement caja = xCaja.CreateElement("Caja");
            caja.SetAttribute("Estatus", estatus);
            xCaja.DocumentElement.AppendChild(caja);
        }
        return xCaja.InnerXml;
    }

    /// <summary>
    /// Releases a register: Estatus "1" when USO_CAJ was not "0" and has been reset to 0, "0"
    /// otherwise. A Caja element is added per row found, so a missing register returns only the
    /// message.
    /// </summary>
    public string CajasCerrar(string idCaja)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";
        string estatus = "";
        XmlDocument xCaja = new XmlDocument();

        DataTable tabla = new DataTable();
        try
        {
            tabla = bd.datatableBD("SELECT * FROM tblCajas WHERE VEN_CAJ = 4 AND COD_CAJ=" + NumeroSql(idCaja) + ";");
            if (tabla.Rows.Count == 0)
            {
                Mensaje = "No existe la caja.";
                estatus = "0";
            }
            else
            {
                // Any value other than "0" counts as in use and is reset.
                if (tabla.Rows[0]["USO_CAJ"].ToString() != "0")
                {
                    estatus = "1";
                    bd.ejecuta("UPDATE tblCajas SET USO_CAJ = 0 WHERE VEN_CAJ = 4 AND COD_CAJ=" + NumeroSql(idCaja) + ";");
                }
                else
                { estatus = "0"; }
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {
            xCaja.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");
            // The number of Caja elements equals the rows found, normally zero or one, and each
            // carries the same status.
            foreach (DataRow item in tabla.Rows)
            {
                XmlElement caja = xCaja.CreateElement("Caja");
                caja.SetAttribute("Estatus", estatus);

                xCaja.DocumentElement.AppendChild(caja);
            }
        }
        return xCaja.InnerXml;
    }

    /// <summary>
    /// Reports the raw USO_CAJ value of every register with the given code, without the VEN_CAJ = 4
    /// filter used by the other register operations.
    /// </summary>
    public string ValidaCajas(string codigo)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";

        XmlDocument xCaja = new XmlDocument();

        DataTable tabla = new DataTable();
        try
        {
            // A non-numeric code becomes NULL through NumeroSql, matches nothing and yields "No
            // existe la caja.".
            tabla = bd.datatableBD("SELECT * FROM tblCajas WHERE COD_CAJ = " + NumeroSql(codigo) + ";");
            if (tabla.Rows.Count == 0)
            {
                Mensaje = "No existe la caja.";
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {
            xCaja.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");

            foreach (DataRow item in tabla.Rows)
            {
                XmlElement caja = xCaja.CreateElement("Caja");
                caja.SetAttribute("Estatus", item["USO_CAJ"].ToString());

                xCaja.DocumentElement.AppendChild(caja);
            }
        }
        return xCaja.InnerXml;
    }

    /// <summary>
    /// Lists warehouses of type COD_TIP=1 as Almacen elements; this is the same set Articulo sums
    /// stock over when no warehouse is given.
    /// </summary>
    public string Almacenes()
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";

        XmlDocument xAlmacen = new XmlDocument();

        DataTable tabla = new DataTable();

        try
        {
            tabla = bd.datatableBD("SELECT * FROM tblCatAlmacenes WHERE COD_TIP=1 ;");
        
            if (tabla.Rows.Count == 0)
            {
                Mensaje = "No hay almacenes para desplegar.";
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {

            // Built in finally, so an exception gives an empty list with its message in the
            // Mensaje element.
            xAlmacen.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");

            foreach (DataRow item in tabla.Rows)
            {
                XmlElement xAlma = xAlmacen.CreateElement("Almacen");
                xAlma.SetAttribute("Codigo", item["COD_ALM"].ToString());
                xAlma.SetAttribute("Descripcion", item["DES_ALM"].ToString());

                xAlmacen.DocumentElement.AppendChild(xAlma);
            }
        }
        return xAlmacen.InnerXml;
    }

    /// <summary>
    /// Saves a held sale: a first pass over the request finds an Aplicacion element with id 63 and
    /// runs Valida; if that leaves no message, a second pass inserts one tblVentaEnEspera row per
    /// Articulo element, and the folio's rows for the day then get the sale total. The reply is a
    /// Respuesta with Codigo "0" on success or "1" otherwise.
    /// </summary>
    public string GuardaNotaVentaEnEspera(string xml)
    {
        // The raw request is logged as entry 4 before any parsing, so even malformed XML is
        // recorded.
        escribe(4, xml);
        Thread.CurrentThread.CurrentCulture = new CultureInfo("es-MX", false);
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX", false);

        clsBaseDatos bd = new clsBaseDatos();
        XmlDocument Datos = new XmlDocument();
        DataTable tabla = new DataTable();
        DataTable datos = new DataTable();
        string query = "";
        string Mensaje = "";        
        bool valor = false;
        decimal descuento = 0m;
        decimal precioIva = 0m;
        string nocaja = "";
        string canART = "";
        string cod1ART = "";
        string desART = "";
        string preART = "";
        string preLista = "";
        string unidad = "";
        string imp2 = "";
        string caja = "";
        string almacen = "";
        string imp1 = "";
        string folio = "";
        string fecha = "";
        string impto = "";
        decimal importe = 0m;
        decimal total = 0m;
        XmlDocument texto = new XmlDocument();
        // With XmlResolver null, external resources named in the document are not fetched while
        // loading; the reader below gets the same setting.
        texto.XmlResolver = null;
        texto.LoadXml(xml);
        // The loaded document is read again through a forward-only reader over its OuterXml.
        XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(texto.OuterXml));
        reader.XmlResolver = null;

        try
        {
            while (reader.Read())
            {
                // Only an Aplicacion element with id "63" starts validation; without one Mensaje
                // stays empty and the save goes ahead unvalidated.
                if (reader.Name == "Aplicacion" && reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.GetAttribute("id"))
                    {
                        case "63":
                            Mensaje = Valida(reader.GetAttribute("id"));
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
            valor = false;
        }

        // The first reader is already at the end, so a new one is needed for the second pass.
        reader = new XmlTextReader(new System.IO.StringReader(texto.OuterXml));
        reader.XmlResolver = null;
        try
        {
            // Any message from validation or parsing skips the inserts entirely.
            if (Mensaje.Length == 0)
            {
                while (reader.Read())
                {
                    if (reader.Name == "Articulo" && reader.NodeType == XmlNodeType.Element)
                    {
                        // GetAttribute gives null for a missing attribute; TextoSql turns that
                        // into an empty string and NumeroSql into NULL.
                        nocaja = reader.GetAttribute("NUM_CAJ");
                        canART = reader.GetAttribute("CAN_ART");
                        cod1ART = reader.GetAttribute("COD1_ART");                        
                        caja = reader.GetAttribute("VEN_CAJ");
                        almacen = reader.GetAttribute("COD_ALM");
                        folio = reader.GetAttribute("CAJA_FOLIO");
                        unidad = reader.GetAttribute("UND_ART");
                        preART = reader.GetAttribute("PREC_ART");
                        // Server date in yyyyMMdd form; together with the folio it is the key for
                        // the cleanup delete and the final total update.
                        fecha = DateTime.Now.ToString("yyyyMMdd");
                        preLista = reader.GetAttribute("PRECIO_ART");

                        // The code sent may be a main code, an alternate code or a scale code;
                        // each table is tried in that order, and if none matches the code is kept
                        // as sent.
                        datos = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART ='" + TextoSql(cod1ART) + "';");

                        if (datos.Rows.Count == 0)
                        {
                            datos = bd.datatableBD("SELECT COD_ART FROM tblCodArticuloExtra WHERE CODART_EXTRA ='" + TextoSql(cod1ART) + "';");
                            if (datos.Rows.Count == 0)
                            {
                                datos=bd.datatableBD("SELECT COD_ART FROM tblRelArticuloBascula WHERE COD_BASCULA ='" + TextoSql(cod1ART) + "';");
                                if (datos.Rows.Count > 0)
                                {
                                    cod1ART=datos.Rows[0]["COD_ART"].ToString();
                                }

                            }
                            else
                            {
                                cod1ART = datos.Rows[0]["COD_ART"].ToString();
                            }
                        }

                        // Read again so that desART and tax codes come from the resolved main
                        // code.
                        datos = bd.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART ='" + TextoSql(cod1ART) + "';");
                        
                        // The unit row supplies the listed price with tax used for the discount
                        // and the exemption flag.
                        tabla= bd.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART ='" + TextoSql(cod1ART) + "' AND  COD_UND ='" + TextoSql(unidad) + "'");
                        
                        desART = "";
                        imp2 = "";
                        imp1 = "";
                        // If several rows came back the last one wins. When no row matches, imp1
                        // and imp2 stay empty, the INSERT below is left with empty values and
                        // fails, and the failure path runs.
                        foreach (DataRow item in datos.Rows)
                        {
                            desART = item["DES1_ART"].ToString();
                            // The tax codes stored on the article are turned into percentages from
                            // tblImpuestos.
                            imp2= bd.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + item["IMP2_ART"].ToString());
                            imp1 = bd.stringValor("SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP =" + item["COD_IMP"].ToString());
                        }
                        precioIva = 0;
                        impto = "";
                        foreach (DataRow item in tabla.Rows)
                        {
                            // Parsed with the es-MX culture set above.
                            precioIva = Convert.ToDecimal(item["PRE_IVA"].ToString());
                            impto = item["IMPTO_IMP"].ToString();
                        }

                        // Line amount is price times quantity rounded with banker's rounding: 5 ×
                        // 6.005 = 30.025 becomes 30.02. A null attribute converts to 0, while
                        // non-numeric text throws and is caught below.
                        importe = Convert.ToDecimal(preART) * Convert.ToDecimal(canART);
                        importe = Math.Round(importe, 2);
                        // The total is the sum of already rounded line amounts.
                        total += importe;

                        decimal calculo;
                        // Discount is the percentage the sold price is below the listed price with
                        // tax: listed 100, sold 90 gives 10. Gaps of 0.01 or less count as no
                        // discount, and a zero listed price leaves calculo negative, so no
                        // division by zero happens.
                        calculo = precioIva - Convert.ToDecimal(preART);
                        if(calculo > 0.01m)
                        {
                            descuento = (precioIva - Convert.ToDecimal(preART)) * 100 / precioIva;
                            if (descuento < 0)
                                descuento = 0;
                        } else
                        {
                            descuento = 0;
                        }

                        // PRE_IVA receives the client's PREC_ART and PRE_ART the client's
                        // PRECIO_ART; fixed values include ESTATUS 0, COD_CLI 'PUBLIC', MOSTRADOR
                        // -1, and IMPORTE_VEN 0, which is overwritten after the loop. Decimals are
                        // printed with es-MX, whose separator is a period.
                        query = "INSERT INTO tblVentaEnEspera (NUM_CAJ, CAN_ART, COD1_ART, DES_ART, PRE_IVA, " +
                                "PRE_ART, COD_UND, IMP2_ART, VEN_CAJ, COD_ALM, POR_DES, " +
                                "IMPORTE, ESTATUS, USU_CAN, IMP1_ART, DECTO_ADI, " +
                                "COD_CLI, CAJA_FOLIO, FECHA_VEN, IMPORTE_VEN, MOSTRADOR, TIPOVENTA, " +
                                "IMPTO_IMP, NUM_CELULAR, UBICACION, MAIL_AFILIA, PRECIO_PTOS, " +
                                "CAJA_ORIGEN, IMP0_ART) values ("
                                + NumeroSql(nocaja) + ", " + NumeroSql(canART) + ", '" + TextoSql(cod1ART) + "', '" + TextoSql(desART) + "', " + NumeroSql(preART) + ", "
                                + NumeroSql(preLista) + ", '" + TextoSql(unidad) + "', " + imp2 + ", '" + TextoSql(caja) + "', '" + TextoSql(almacen) + "', " + descuento + ", "
                                + importe + ", 0, '', " + imp1 + ", " + "0, 'PUBLIC', '" + TextoSql(folio) + "', '" + fecha + "', " + "0, " + "-1, " + "0, " + NumeroSql(impto) + ", '', " + "'', '', "
                                + "0, 0, 0);";

                        // ejecuta returns false on failure and leaves its text in bd.mensaje.
                        valor = bd.ejecuta(query);

                        if (!valor)
                        {
                            Mensaje = bd.mensaje;
                            // The parameterized delete removes every row with this folio and date,
                            // including lines inserted earlier in this call, and break stops
                            // further inserts.
                            bd.ejecuta("DELETE FROM tblVentaEnEspera WHERE CAJA_FOLIO = @p0 AND FECHA_VEN = @p1;", folio, fecha);
                            break;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions during the inserts become the message.
            Mensaje = ex.Message;
            valor = false;
        }
        finally
        {
            // Runs only when no error was recorded; if the request had no Articulo elements the
            // count is "0", valor stays false and the reply is Codigo "1" with an empty message.
            if (Mensaje.Length == 0)
            {
                query = "SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO= '" + TextoSql(folio) + "' AND FECHA_VEN='" + fecha + "'";
                if (bd.stringValor(query) != "0")
                {
                    // Every line of the folio for the day gets the same IMPORTE_VEN, the sale
                    // total rounded to two decimals.
                    valor = bd.ejecuta("UPDATE tblVentaEnEspera SET IMPORTE_VEN = " + Math.Round(total, 2) + " WHERE CAJA_FOLIO= '" + TextoSql(folio) + "' AND FECHA_VEN='" + fecha + "';");

                    if (!valor)
                        Mensaje = bd.mensaje;
                    else
                        Mensaje = "Venta guardada.";
                }
            }
            // Codigo "0" means the final update succeeded; any other outcome gives "1".
            Datos.LoadXml("<DATOS></DATOS>");
            XmlElement respuesta = Datos.CreateElement("Respuesta");
            respuesta.SetAttribute("Codigo", (valor == true ? "0" : "1"));
            respuesta.SetAttribute("Mensaje", Mensaje);
            Datos.DocumentElement.AppendChild(respuesta);
        }
        // Response logged as entry 5, pairing with the request entry written at the start; this
        // method does not hold candado.
        escribe(5, Datos.InnerXml);
        return Datos.InnerXml;
    }

    /// <summary>
    /// Appends a timestamped entry to a log file in C:\temp, creating the folder if needed. numero
    /// picks the header: 1 article request, 2 article response, 4 sale note request, 5 sale note
    /// response, 3 raw text only; other numbers still open the file but write nothing. Any failure
    /// is swallowed apart from printing "Error" to the console.
    /// </summary>
    private void escribe(int numero, string dato)
    {
        string path = "C:\\temp\\";

        try
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
                        
            // The first call names the file and sets the next switch one hour ahead; later calls
            // rename only once that hour has passed, so each file covers about one hour from its
            // first entry.
            if(archivo.Length==0)
            {
                hora = DateTime.Now.AddHours(1);
                // The name comes from the current date and time, for example Peticiones_ followed
                // by yyyyMMdd, an underscore and HHmmss, with a .txt extension.
                archivo = "Peticiones_" + DateTime.Now.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("HHmmss") + ".txt";
            } else if(DateTime.Now>=hora)
            {
                archivo = "Peticiones_" + DateTime.Now.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("HHmmss") + ".txt";
                hora = DateTime.Now.AddHours(1);
            }
            string path2 = path + archivo;

            // AppendText creates the file when missing and appends otherwise; the writer is closed
            // after the entry so the file is not held between calls.
            StreamWriter sw = File.AppendText(path2);
            switch (numero)
            {
                case 1:
                    sw.WriteLine("Fecha Petición Articulo:" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));
                    sw.WriteLine(dato);
                    sw.WriteLine("-----------------------------------------------------------------------------------------------");
                    sw.WriteLine("");
                    break;
                case 2:
                    sw.WriteLine("Fecha Respuesta Articulo:" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));
                    sw.WriteLine(dato);
                    sw.WriteLine("-----------------------------------------------------------------------------------------------");
                    sw.WriteLine("");
                    break;
                case 4:
                    sw.WriteLine("Fecha Petición NotaDeVenta:" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));
                    sw.WriteLine(dato);
                    sw.WriteLine("-----------------------------------------------------------------------------------------------");
                    sw.WriteLine("");
                    break;
                case 5:
                    sw.WriteLine("Fecha Respuesta NotaDeVenta:" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));
                    sw.WriteLine(dato);
                    sw.WriteLine("-----------------------------------------------------------------------------------------------");
                    sw.WriteLine("");
                    break;
                case 3:
                    sw.WriteLine(dato);
                    break;
            }
            sw.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error");
        }
    }

    /// <summary>
    /// Sends the sale note XML to the remote NotaDeVenta service, together with the database type
    /// and its connection string from appSettings; on success the returned text is treated as the
    /// note's folio and passed to PagoNotaDeVenta, whose reply is returned. Otherwise a Respuesta
    /// with Codigo "1" is returned.
    /// </summary>
    public string GuardaNotaDeVenta(string xml)
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("es-MX", false);
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX", false);

        XmlDocument Datos = new XmlDocument();
        XmlDocument texto = new XmlDocument();
        string Mensaje = "";
        string databaseType = "";
        string stringConnection = "";
        bool valor = false;

        // A default client is created first and replaced below only when a URL is configured.
        NotaDeVenta.ServiceClient objServiceClient = new NotaDeVenta.ServiceClient();
        System.ServiceModel.BasicHttpBinding httpbinding = new System.ServiceModel.BasicHttpBinding();
        // Message size and string content quotas are raised to 1,000,000,000 so large note
        // documents fit in one call.
        httpbinding.MaxReceivedMessageSize = 1000000000;
        httpbinding.ReaderQuotas.MaxStringContentLength = 1000000000;
        try
        {
            texto.XmlResolver = null;
            texto.LoadXml(xml);

            // A missing "url" key gives null, and ToString then throws; the catch turns that into
            // the message.
            string Url = ConfigurationSettings.AppSettings["url"].ToString();

            if (Url.Length > 0)
            {
                System.ServiceModel.EndpointAddress ep = new System.ServiceModel.EndpointAddress(Url);
                objServiceClient = new NotaDeVenta.ServiceClient(httpbinding, ep);
                // Remote calls may run for up to five minutes before timing out.
                objServiceClient.InnerChannel.OperationTimeout = new TimeSpan(0, 5, 0);

                databaseType = ConfigurationSettings.AppSettings["DataBaseType"].ToString();
                // Only "MySQL" and "MSSQL" select a connection string; any other type is sent with
                // an empty one.
                switch (databaseType)
                {
                    case "MySQL":
                        stringConnection = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                        break;

                    case "MSSQL":
                        stringConnection = ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                        break;
                }

                // The remote result is kept in Mensaje and, because valor becomes true, is passed
                // on as the folio.
                Mensaje = objServiceClient.GeneraNotaVenta(xml, databaseType, stringConnection);
                valor = true;
            }
            else
            {
                valor = false;
                Mensaje = "Configura URL de ventas.";
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
            valor = false;
        }
        finally
        {
            if (valor == true)
            {
                // The success reply is PagoNotaDeVenta's XML, which carries the folio in its Folio
                // attribute.
                Mensaje = PagoNotaDeVenta(xml, Mensaje);
            }
            else
            {
                Datos.LoadXml("<DATOS></DATOS>");
                XmlElement respuesta = Datos.CreateElement("Respuesta");
                respuesta.SetAttribute("Codigo", (valor == true ? "0" : "1"));
                respuesta.SetAttribute("Mensaje", Mensaje);
                Datos.DocumentElement.AppendChild(respuesta);
                Mensaje = Datos.InnerXml;
            }
        }
        return Mensaje;
    }

    /// <summary>
    /// Asks the remote service to register payment for an existing note folio and returns a
    /// Respuesta with Codigo, Mensaje and the Folio echoed back.
    /// </summary>
    public string PagoNotaDeVenta(string xml, string folioNV)
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("es-MX", false);
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX", false);

        XmlDocument Datos = new XmlDocument();
        XmlDocument texto = new XmlDocument();
        texto.XmlResolver = null;
        // The XML is loaded before the try block, so malformed input throws to the caller instead
        // of becoming a Codigo "1" reply; the same holds for a missing "url" setting read below.
        texto.LoadXml(xml);
        string Mensaje = "";
        string databaseType = "";
        string stringConnection = "";
        bool valor = false;

        NotaDeVenta.ServiceClient objServiceClient = new NotaDeVenta.ServiceClient();
        System.ServiceModel.BasicHttpBinding httpbinding = new System.ServiceModel.BasicHttpBinding();
        httpbinding.MaxReceivedMessageSize = 1000000000;
        httpbinding.ReaderQuotas.MaxStringContentLength = 1000000000;
        string Url = ConfigurationSettings.AppSettings["url"].ToString();
        System.ServiceModel.EndpointAddress ep = new System.ServiceModel.EndpointAddress(Url);
        objServiceClient = new NotaDeVenta.ServiceClient(httpbinding, ep);
        objServiceClient.InnerChannel.OperationTimeout = new TimeSpan(0, 5, 0);

        try
        {
            databaseType = ConfigurationSettings.AppSettings["DataBaseType"].ToString();
            switch (databaseType)
            {
                case "MySQL":
                    stringConnection = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                    break;

                case "MSSQL":
                    stringConnection = ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                    break;
            }

            // The remote result is not used; success only means the call did not throw, and
            // Mensaje then stays empty.
            objServiceClient.GeneraPagoNotaDeVenta(xml, databaseType, stringConnection, folioNV);
            valor = true;
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
            valor = false;
        }
        finally
        {
            Datos.LoadXml("<DATOS></DATOS>");
            XmlElement respuesta = Datos.CreateElement("Respuesta");
            respuesta.SetAttribute("Codigo", (valor == true ? "0" : "1"));
            respuesta.SetAttribute("Mensaje", Mensaje);
            // The folio received is echoed back so the caller can tie the reply to its note.
            respuesta.SetAttribute("Folio", folioNV);
            Datos.DocumentElement.AppendChild(respuesta);
        }
        return Datos.InnerXml;
    }

    /// <summary>
    /// Asks the remote service for a new reference folio and returns it in a Respuesta with Codigo
    /// "0", or Codigo "1" with the error text and an empty Folio.
    /// </summary>
    public string GeneraFolioReferencia()
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("es-MX", false);
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX", false);

        XmlDocument Datos = new XmlDocument();
        string Mensaje = "";
        string databaseType = "";
        string stringConnection = "";
        bool valor = false;
        string folio = "";

        NotaDeVenta.ServiceClient objServiceClient = new NotaDeVenta.ServiceClient();
        System.ServiceModel.BasicHttpBinding httpbinding = new System.ServiceModel.BasicHttpBinding();
        httpbinding.MaxReceivedMessageSize = 1000000000;
        httpbinding.ReaderQuotas.MaxStringContentLength = 1000000000;
        string Url = ConfigurationSettings.AppSettings["url"].ToString();
        System.ServiceModel.EndpointAddress ep = new System.ServiceModel.EndpointAddress(Url);
        objServiceClient = new NotaDeVenta.ServiceClient(httpbinding, ep);
        objServiceClient.InnerChannel.OperationTimeout = new TimeSpan(0, 5, 0);

        try
        {
            databaseType = ConfigurationSettings.AppSettings["DataBaseType"].ToString();
            switch (databaseType)
            {
                case "MySQL":
                    stringConnection = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                    break;

                case "MSSQL":
                    stringConnection = ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                    break;
            }

            // The client and its endpoint are built before the try, so a missing "url" setting
            // throws to the caller.
            folio= objServiceClient.FolioReferencia(databaseType, stringConnection);
            valor = true;
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
            valor = false;
        }
        finally
        {
            Datos.LoadXml("<DATOS></DATOS>");
            XmlElement respuesta = Datos.CreateElement("Respuesta");
            respuesta.SetAttribute("Codigo", (valor == true ? "0" : "1"));
            respuesta.SetAttribute("Folio", folio);
            respuesta.SetAttribute("Mensaje", Mensaje);
            Datos.DocumentElement.AppendChild(respuesta);
        }
        return Datos.InnerXml;
    }

    /// <summary>
    /// Tells whether a folio already has held-sale rows. Codigo is reversed from the other replies:
    /// "1" means already used and "0" means free; an exception leaves Codigo "0" with the error
    /// text.
    /// </summary>
    public string ValidaFolioEnEspera(string folio)
    {
        clsBaseDatos bd = new clsBaseDatos();
        XmlDocument Datos = new XmlDocument();
        string query = "";
        string Mensaje = "";
        bool valor = false;

        try
        {
            // Counts across all dates, unlike the folio-plus-date key used when saving.
            query = "SELECT COUNT(*) FROM tblVentaEnEspera WHERE CAJA_FOLIO= '" + TextoSql(folio) + "';";

            if (bd.stringValor(query) != "0")
            {
                valor = true;
                Mensaje = "Código ya utilizado.";
            }
            else
            {
                valor = false;
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {
            Datos.LoadXml("<DATOS></DATOS>");
            XmlElement respuesta = Datos.CreateElement("Respuesta");
            respuesta.SetAttribute("Codigo", (valor == true ? "1" : "0"));
            respuesta.SetAttribute("Mensaje", Mensaje);
            Datos.DocumentElement.AppendChild(respuesta);
        }
        return Datos.InnerXml;
    }


    /// <summary>
    /// Lists active users (ESTATUS 0) who are sellers of the given type and have a non-empty user
    /// code, as Usuario elements; an exception yields only the msn message.
    /// </summary>
    public string ListaVendedores(int tipo)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";

        XmlDocument xUsuarios = new XmlDocument();

        DataTable tabla = new DataTable();
        try
        {
            // tipo is an int, so it is joined into the query as digits.
            tabla = bd.datatableBD("SELECT b.* FROM tblVendedores as a INNER JOIN tblUsuarios as b ON a.COD_USU = b.COD_USU " +
                "WHERE b.ESTATUS = 0 AND a.COD_USU <> '' AND a.COD_TIP=" + tipo + ";");
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {
            xUsuarios.LoadXml("<DATOS><Mensaje msn=\"" + Mensaje + "\"/></DATOS>");

            foreach (DataRow row in tabla.Rows)
            {

                XmlElement usuario = xUsuarios.CreateElement("Usuario");
                usuario.SetAttribute("COD_USU", row["COD_USU"].ToString());
                // The password attribute carries the value after Base64Decode, the same form Login
                // compares against.
                usuario.SetAttribute("PASS1_USU", Base64Decode(row["PASS1_USU"].ToString()));
                usuario.SetAttribute("NOM_USU", row["NOM_USU"].ToString());
                usuario.SetAttribute("ESTATUS", row["ESTATUS"].ToString());
                usuario.SetAttribute("TIP_USU", row["TIP_USU"].ToString());
                usuario.SetAttribute("COM_USU", row["COM_USU"].ToString());
                usuario.SetAttribute("MAX_DES", row["MAX_DES"].ToString());

                xUsuarios.DocumentElement.AppendChild(usuario);
            }
        }

        return xUsuarios.InnerXml;
    }

    /// <summary>
    /// Returns company 1's name, address and tax id as attributes of one Respuesta element; Codigo
    /// is "0" whenever the query ran, even if no row was found.
    /// </summary>
    public string Validar()
    {
        clsBaseDatos bd = new clsBaseDatos();
        XmlDocument Datos = new XmlDocument();
        DataTable tabla = new DataTable();
        string query = "";
        string Mensaje = "";
        bool valor = false;

        try
        {
            query = "SELECT * FROM tblEmpresa WHERE COD_EMPRESA = 1;";
            tabla = bd.datatableBD(query);
            valor = true;
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }
        finally
        {
            Datos.LoadXml("<DATOS></DATOS>");
            XmlElement respuesta = Datos.CreateElement("Respuesta");
            respuesta.SetAttribute("Codigo", (valor == true ? "0" : "1"));
            respuesta.SetAttribute("Mensaje", Mensaje);
            // Attributes are set on the same element per row, so with several rows the last one
            // wins.
            foreach (DataRow row in tabla.Rows)
            {
                respuesta.SetAttribute("Nombre", row["NOM_COM"].ToString());
                respuesta.SetAttribute("Domicilio", row["DIR1_EMP"].ToString());
                respuesta.SetAttribute("Colonia", row["COL_EMP"].ToString());
                respuesta.SetAttribute("Numero", row["EXT_EMP"].ToString());
                respuesta.SetAttribute("NumeroInt", row["INT_EMP"].ToString());
                respuesta.SetAttribute("CP", row["CP_EMP"].ToString());
                respuesta.SetAttribute("RFC", row["RFC1_EMP"].ToString());
            }
            Datos.DocumentElement.AppendChild(respuesta);
        }
        return Datos.InnerXml;
    }

    /// <summary>
    /// Returns an empty string when the remote service validates this application id, otherwise the
    /// reason; exceptions, such as a failed remote call or an unparseable date, become the message.
    /// </summary>
    private string Valida(string id)
    {
        string Mensaje = "";
        // With the field cleared here, the length test below is true, so ValidaServicio runs on
        // every call.
        fechaVigencia = "";

        try
        {
            if (fechaVigencia.Length == 0)
            {
                Mensaje = ValidaServicio(id);
            }
            else if (Convert.ToDateTime(fechaVigencia) < DateTime.Now)
            {
                Mensaje = ValidaServicio(id);
            }
        }
        catch (Exception ex)
        {
            Mensaje = ex.Message;
        }

        return Mensaje;
    }

    /// <summary>
    /// Sends &lt;DATOS&gt;&lt;Valida id usuario/&gt;&lt;/DATOS&gt;, with the user taken from the
    /// first tblservicioselec row, to the remote ValidaApp, then stores the reply's Estatus and
    /// Vigencia in the static fields. The result is empty when Estatus is "1" and the validity date
    /// has not passed.
    /// </summary>
    private string ValidaServicio(string id)
    {
        clsBaseDatos bd = new clsBaseDatos();
        XmlDocument xBD = new XmlDocument();
        DataTable tabla = new DataTable();
        PSServicio.PSServiciosClient respuesta = new PSServicio.PSServiciosClient();
        string Mensaje = "";

        xBD.LoadXml("<DATOS></DATOS>");
        tabla = bd.datatableBD("SELECT PSE_USUARIO FROM tblservicioselec;");
        if (tabla.Rows.Count > 0)
        {
            XmlElement Usuario = xBD.CreateElement("Valida");
            Usuario.SetAttribute("id", id);
            Usuario.SetAttribute("usuario", tabla.Rows[0]["PSE_USUARIO"].ToString());
            xBD.DocumentElement.AppendChild(Usuario);

            // An empty reply skips the parsing below, so the check after it works on whatever
            // estatus and fechaVigencia already held.
            string valores = respuesta.ValidaApp(xBD.InnerXml);

            if (valores.Length > 0)
            {
                XmlDocument texto = new XmlDocument();
                texto.XmlResolver = null;
                texto.LoadXml(valores);
                XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(texto.OuterXml));
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    // If the reply has several Valida elements, the last one's values remain.
                    if (reader.Name == "Valida" && reader.NodeType == XmlNodeType.Element)
                    {
                        idAPP = "36";
                        estatus = reader.GetAttribute("Estatus");
                        fechaVigencia = reader.GetAttribute("Vigencia");
                    }
                }
            }

            if (estatus == "1")
            {
                // The validity date counts through the end of its day: a Vigencia of today still
                // passes until 23:59:59. It is parsed with the thread's current culture.
                if (Convert.ToDateTime(fechaVigencia + " 23:59:59") < DateTime.Now)
                {
                    Mensaje = "Servicio no disponible.";
                }
            }
            else
            {
                Mensaje = " Servicio no asignado.";
            }
        }
        else
        {
            Mensaje = "No existe usuario definido.";
        }

        return Mensaje;
    }

    /// <summary>
    /// Builds the article catalog export. The request's ARTICULO element gives the change date and
    /// the option flags, and each ARTAGRUPACION element adds a group code; articles changed since
    /// that date are kept only if they belong to a requested group. Each kept article becomes an
    /// Articulos element with its general data, alternate codes, groups, units and prices,
    /// warehouse types, and optional supplier, package and segment data. Any exception returns only
    /// a Mensaje.
    /// </summary>
    public string CatArticulos(string xml)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";

        XmlDocument catalogo = new XmlDocument();
        XmlDocument datos = new XmlDocument();

        DataTable tabla = new DataTable();

        string FechaUltimaActualizacion = "";
        string query = "";
        string Grupos = "";
        // Parameter values for the IN list; two groups give Grupos "@p0,@p1," and a list of the
        // two codes in the same order.
        List<object> codigosGrupo = new List<object>();
        bool paquetes = false;
        bool receta = false;
        bool unidades = false;
        bool precios = false;
        bool niveles_inventario = false;
        bool segmentables = false;
        bool proveedores_articulo = false;

        try
        {
            datos.XmlResolver = null;
            datos.LoadXml(xml);
            XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(datos.OuterXml));
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.Name == "ARTICULO" && reader.NodeType == XmlNodeType.Element)
                {

                    // Kept as text and placed between quotes in the date comparisons below.
                    FechaUltimaActualizacion = TextoSql(reader.GetAttribute("FECHA"));
                    // Convierte treats only the exact text "1" as true, so missing attributes turn
                    // the option off.
                    proveedores_articulo = Convierte(reader.GetAttribute("PRO_ART"));

                    paquetes = Convierte(reader.GetAttribute("PAQUETE"));
                    receta = Convierte(reader.GetAttribute("TPAQUETE"));
                    precios = Convierte(reader.GetAttribute("PRECIOCAT"));
                    unidades = Convierte(reader.GetAttribute("UNDBASE"));
                    segmentables = Convierte(reader.GetAttribute("SEGMENTABLE"));
                }
                if (reader.Name == "ARTAGRUPACION" && reader.NodeType == XmlNodeType.Element)
                {
                    // Placeholder names are numbered by the list's current size, so each name
                    // lines up with the value added on the next line.
                    Grupos = Grupos + "@p" + codigosGrupo.Count + ",";
                    codigosGrupo.Add(reader.GetAttribute("COD_AGR"));

                }
            }

            DataTable articulos = new DataTable();

            // The trailing comma is trimmed before use; with no groups the query is skipped and
            // articulos stays empty.
            if (Grupos.Length > 0)
            {
                articulos = bd.datatableBD("SELECT DISTINCT(COD1_ART) FROM tblGpoArticulos WHERE COD_AGR IN (" + Grupos.Substring(0, Grupos.Length - 1) + ")  order by COD1_ART;", codigosGrupo.ToArray());
            }
            // TPAQUETE adds OR ART_PAQ <> 0, so packages are sent whatever their dates; without
            // SEGMENTABLE, articles of COD_TIPO 2 and 3 are left out.
            if (receta == false)
            {
                if (segmentables)
                {
                    query = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE FEC_ING >= '" + FechaUltimaActualizacion + "' OR FEC_UCP >= '" + FechaUltimaActualizacion + "' OR FEC_CAMBIO >= '" + FechaUltimaActualizacion + "'";
                }
                else
                {
                    query = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE COD_TIPO <> 2 AND COD_TIPO <> 3 AND (FEC_ING >= '" + FechaUltimaActualizacion + "' OR FEC_UCP >= '" + FechaUltimaActualizacion + "' OR FEC_CAMBIO >= '" + FechaUltimaActualizacion + "')";
                }
            }
            else
            {
                if (segmentables)
                {
                    query = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE FEC_ING >= '" + FechaUltimaActualizacion + "' OR FEC_UCP >= '" + FechaUltimaActualizacion + "' OR FEC_CAMBIO >= '" + FechaUltimaActualizacion + "' OR ART_PAQ <> 0 ";
                }
                else
                {
                    query = "SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE COD_TIPO <> 2 AND COD_TIPO <> 3 AND (FEC_ING >= '" + FechaUltimaActualizacion + "' OR FEC_UCP >= '" + FechaUltimaActualizacion + "' OR FEC_CAMBIO >= '" + FechaUltimaActualizacion + "' OR ART_PAQ <> 0)";
                }
            }
            // Rows changed by entry, last purchase or change date on or after the requested date.
            tabla = bd.datatableBD(query);

            bool valor = false;
            // Keeps only rows whose code appears among the grouped articles: valor ends false on a
            // match and true otherwise. With no groups the inner loop never runs, valor stays
            // false, and every changed row is kept.
            if (tabla.Rows.Count > 0)
            {
                for (int i = 0; i < tabla.Rows.Count; i++)
                {
                    foreach (DataRow row in articulos.Rows)
                    {
                        if (tabla.Rows[i]["COD1_ART"].ToString() == row["COD1_ART"].ToString())
                        {
                            valor = false;
                            break;
                        }
                        else
                        {
                            valor = true;
                        }
                    }

                    if (valor == true)
                    {
                        // After RemoveAt the next row moves into index i, so i is stepped back to
                        // check it.
                        tabla.Rows.RemoveAt(i);
                        i--;
                    }
                }
            }
            else
            {
                // When nothing changed since the date, every grouped article is loaded in full,
                // giving a complete set for those groups.
                foreach (DataRow row in articulos.Rows)
                {
                    DataTable tablag = bd.datatableBD("select COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART from tblcatarticulos where COD1_ART = '" + row["COD1_ART"].ToString() + "';");
                    foreach (DataRow r in tablag.Rows)
                    {
                        tabla.ImportRow(r);
                    }
                }
            }

            if (tabla.Rows.Count > 0)
            {
                for (int i = 0; i < tabla.Rows.Count; i++)
                {
                    foreach (DataRow row in articulos.Rows)
                    {
                        if (tabla.Rows[i]["COD1_ART"].ToString() == row["COD1_ART"].ToString())
                        {
                            valor = false;
                            break;
                        }
                        else
                        {
                            valor = true;
                        }
                    }

                    if (valor == true)
                    {
                        tabla.Rows.RemoveAt(i);
                        i--;
                    }
                }
            }
            else
            {
                foreach (DataRow row in articulos.Rows)
                {
                    DataTable tablag = bd.datatableBD("select COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART from tblcatarticulos where COD1_ART = '" + row["COD1_ART"].ToString() + "';");
                    foreach (DataRow r in tablag.Rows)
                    {
                        tabla.ImportRow(r);
                    }
                }
            }

            // The root carries an empty Mensaje element ahead of the article elements.
            catalogo.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");

            foreach (DataRow row in tabla.Rows)
            {

                // Child order per article: general data, alternate codes, groups, units, warehouse
                // types, suppliers, packages, segments.
                XmlElement xItems = catalogo.CreateElement("Articulos");

                XmlElement xItem = catalogo.CreateElement("Generales_de_Articulo");
                xItem.SetAttribute("codigo", row["COD1_ART"].ToString());
                xItem.SetAttribute("descripcion1", row["DES1_ART"].ToString());
                xItem.SetAttribute("descripcion2", row["DES2_ART"].ToString());
                xItem.SetAttribute("moneda_art", row["COD_MON"].ToString());
                xItem.SetAttribute("margen_art", row["PTO_MAR"].ToString());
                xItem.SetAttribute("impuesto1_art", row["COD_IMP"].ToString());
                xItem.SetAttribute("impuesto2_art", row["IMP2_ART"].ToString());
                xItem.SetAttribute("imagen_art", row["ARCHIVO"].ToString());
                xItem.SetAttribute("es_paquete", row["ART_PAQ"].ToString());
                xItem.SetAttribute("tipo_art", row["COD_TIPO"].ToString());
                xItem.SetAttribute("es_servicio", row["ES_SERVICIO"].ToString());
                xItem.SetAttribute("restringe_puntos", row["REST_PTOS"].ToString());
                xItem.SetAttribute("venta_en_unidad_base", row["VTA_SOLOBASE"].ToString());
                xItem.SetAttribute("empresa_art", row["COD_EMPRESA"].ToString());
                xItem.SetAttribute("caduca", row["ART_CAD"].ToString());
                xItem.SetAttribute("und_cfdi", row["UND_CFDI"].ToString());
                xItem.SetAttribute("cve_cfdi", row["CVE_CFDI"].ToString());
                xItem.SetAttribute("es_antibiotico", row["ES_ANTIBIOTICO"].ToString());
                xItem.SetAttribute("fec_cambio", row["FEC_CAMBIO"].ToString());
                xItem.SetAttribute("imgbit_art", row["IMGBIT_ART"].ToString());
                xItems.AppendChild(xItem);

                // Alternate codes with their order number, as kept in tblCodArticuloExtra.
                DataTable codigos = bd.datatableBD("SELECT COD_ART, CODART_EXTRA, ORDEN_COD FROM tblCodArticuloExtra WHERE COD_ART = '" + row["COD1_ART"].ToString() + "' ");
                foreach (DataRow itemx in codigos.Rows)
                {
                    XmlElement xItemc = catalogo.CreateElement("Codigo_alterno");
                    xItemc.SetAttribute("codigo_ppal", itemx["COD_ART"].ToString());
                    xItemc.SetAttribute("codigo_alterno", itemx["CODART_EXTRA"].ToString());
                    xItemc.SetAttribute("orden_codigo", itemx["ORDEN_COD"].ToString());

                    xItems.AppendChild(xItemc);
                }

                // A group entry is written only when both its group and grouping descriptions are
                // found.
                DataTable grupo = bd.datatableBD("SELECT COD1_ART, COD_GPO, COD_AGR  FROM tblGpoArticulos WHERE COD1_ART= '" + row["COD1_ART"].ToString() + "' ");
                foreach (DataRow itemg in grupo.Rows)
                {
                    String grupoArt = bd.stringValor("SELECT DES_GPO FROM tblAgrupacionArt WHERE COD_GPO ='" + itemg["COD_GPO"].ToString() + "'");

                    DataTable grupoArt2 = bd.datatableBD("SELECT DES_AGR, BLOQ_CAMBIO, BLOQ_PCIO, META_VTA FROM tblCatAgrupacionArt WHERE COD_AGR ='" + itemg["COD_AGR"].ToString() + "'");

                    if (grupoArt.Length > 0 && grupoArt2.Rows.Count > 0)
                    {
                        XmlElement xItemg = catalogo.CreateElement("Grupo_Agrupacion_Articulo");
                        xItemg.SetAttribute("articulo", itemg["COD1_ART"].ToString());
                        xItemg.SetAttribute("codigo_grupo_art", itemg["COD_GPO"].ToString());
                        xItemg.SetAttribute("des_grupo_art", grupoArt);
                        xItemg.SetAttribute("codigo_agrupacion_art", itemg["COD_AGR"].ToString());
                        xItemg.SetAttribute("desc_agrupacion", grupoArt2.Rows[0]["DES_AGR"].ToString());
                        xItemg.SetAttribute("bloq_cambio", grupoArt2.Rows[0]["BLOQ_CAMBIO"].ToString());
                        xItemg.SetAttribute("bloq_precio", grupoArt2.Rows[0]["BLOQ_PCIO"].ToString());
                        xItemg.SetAttribute("meta_vta", grupoArt2.Rows[0]["META_VTA"].ToString());
                        xItems.AppendChild(xItemg);
                    }
                }

                //UNIDADES EQUIVALENCIA Y PRECIOS
                DataTable unidad;

                // UNDBASE limits the units to the base one (EQV_UND = 1); the inner join also
                // drops units missing from tblcatunidades.
                if (unidades)
                {
                    unidad = bd.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + row["COD1_ART"].ToString() + "' AND a.EQV_UND = 1");
                }
                else
                {
                    unidad = bd.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + row["COD1_ART"].ToString() + "'");
                }
                foreach (DataRow itemu in unidad.Rows)
                {
                    XmlElement xItemu = catalogo.CreateElement("Unidades_Articulo");
                    xItemu.SetAttribute("articulo", itemu["COD1_ART"].ToString());
                    xItemu.SetAttribute("unidad_art", itemu["COD_UND"].ToString());
                    xItemu.SetAttribute("equivalencia", itemu["EQV_UND"].ToString());
                    xItemu.SetAttribute("pcio_puntos", itemu["PCIO_PUNTOS"].ToString());
                    xItemu.SetAttribute("pesa_und", itemu["PESA_UND"].ToString());
                    // Without PRECIOCAT the three price attributes are sent as "N" instead of
                    // values.
                    if (precios)
                    {
                        xItemu.SetAttribute("precio_unidad", itemu["PRE_UND"].ToString());
                        xItemu.SetAttribute("importe_exento", itemu["IMPTO_IMP"].ToString());
                        xItemu.SetAttribute("precioimp_unidad", itemu["PRE_IVA"].ToString());
                    }
                    else
                    {
                        xItemu.SetAttribute("precio_unidad", "N");
                        xItemu.SetAttribute("importe_exento", "N");
                        xItemu.SetAttribute("precioimp_unidad", "N");
                    }
                    xItemu.SetAttribute("costo_promedio_art", itemu["COS_PRO"].ToString());
                    xItemu.SetAttribute("costo_reposicion_art", itemu["COS_REP"].ToString());
                    xItemu.SetAttribute("ultimo_costo_art", itemu["COS_UCO"].ToString());
                    xItemu.SetAttribute("cod_barras", itemu["COD_BARRAS"].ToString());

                    xItems.AppendChild(xItemu);
                }
                //TIPO ALMACEN
                DataTable tipoAlmacen = bd.datatableBD("SELECT COD1_ART, COD_TIP FROM tblArtTiposAlmacen WHERE COD1_ART= '" + row["COD1_ART"].ToString() + "' ");
                // Warehouse types the article is assigned to, one element each.
                foreach (DataRow itema in tipoAlmacen.Rows)
                {
                    XmlElement xItema = catalogo.CreateElement("Tipos_Almacen");
                    xItema.SetAttribute("articulo", itema["COD1_ART"].ToString());
                    xItema.SetAttribute("tipo_almacen", itema["COD_TIP"].ToString());

                    xItems.AppendChild(xItema);
                }

                //NIVELES DE INVENTARIO

                if (niveles_inventario)
                {
                    DataTable inventario = bd.datatableBD("SELECT COD1_ART, COD_ALM, EXI_ALM, UBI_ART, MAX_ART, REO_ART, MIN_ART  FROM tblExiPorAlmacen WHERE COD1_ART= '" + row["COD1_ART"].ToString() + "' ");
                    foreach (DataRow itemi in inventario.Rows)
                    {

                        XmlElement xItemi = catalogo.CreateElement("Niveles_de_Inventario");
                        xItemi.SetAttribute("articulo", itemi["COD1_ART"].ToString());
                        xItemi.SetAttribute("almacen", itemi["COD_ALM"].ToString());
                        xItemi.SetAttribute("ubicacion", itemi["UBI_ART"].ToString());
                        xItemi.SetAttribute("maximo", itemi["MAX_ART"].ToString());
                        xItemi.SetAttribute("reorden", itemi["REO_ART"].ToString());
                        xItemi.SetAttribute("minimo", itemi["MIN_ART"].ToString());

                        xItems.AppendChild(xItemi);
                    }
                }
                //PROVEEDORES POR ARTICULO 

                if (proveedores_articulo)
                {
                    // Supplier rows, including up to six discount columns, are sent only when
                    // PRO_ART is "1".
                    DataTable tablaproveedor = bd.datatableBD("SELECT COD1_ART, COD_PROV, DIAS_ENTR, COS_PROV, COD_MON, DESCTO1, DESCTO2, DESCTO3, DESCTO4, DESCTO5, DESCTO6, ART_PROV, ES_PRINCIPAL FROM tblArtiProveedor WHERE COD1_ART= '" + row["COD1_ART"].ToString() + "' ");
                    foreach (DataRow itemp in tablaproveedor.Rows)
                    {
                        XmlElement xItemp = catalogo.CreateElement("Proveedores_por_Articulo");

                        xItemp.SetAttribute("articulo", itemp["COD1_ART"].ToString());
                        xItemp.SetAttribute("proveedor_art", itemp["COD_PROV"].ToString());
                        xItemp.SetAttribute("dias_entrega", itemp["DIAS_ENTR"].ToString());
                        xItemp.SetAttribute("costo_proveedor", itemp["COS_PROV"].ToString());
                        xItemp.SetAttribute("moneda_pro", itemp["COD_MON"].ToString());
                        xItemp.SetAttribute("descuento1_prov", itemp["DESCTO1"].ToString());
                        xItemp.SetAttribute("descuento2_prov", itemp["DESCTO2"].ToString());
                        xItemp.SetAttribute("descuento3_prov", itemp["DESCTO3"].ToString());
                        xItemp.SetAttribute("descuento4_prov", itemp["DESCTO4"].ToString());
                        xItemp.SetAttribute("descuento5_prov", itemp["DESCTO5"].ToString());
                        xItemp.SetAttribute("descuento6_prov", itemp["DESCTO6"].ToString());
                        xItemp.SetAttribute("art_prov", itemp["ART_PROV"].ToString());
                        xItemp.SetAttribute("es_principal", itemp["ES_PRINCIPAL"].ToString());

                        xItems.AppendChild(xItemp);
                    }
                }

                //PAQUETES
                XmlElement xItemResta = catalogo.CreateElement("Paquetes");
                // The Paquetes element is appended for every article, empty when the article has
                // no package data or PAQUETE is off.
                xItems.AppendChild(xItemResta);

                if (paquetes)
                {

                    // Package header rows whose package code equals the article code; components
                    // and modifiers are placed beside them under Paquetes.
                    DataTable tablaEPaq = bd.datatableBD("SELECT COD1_PAQ, DES1_PAQ, COS_PAQ, COD_IMP, IMPTO_IMP, REC_BASE, ES_DEPEND, IMP2_PAQ, REC_MODIF, MIN_PREP, MIN_ALERTA FROM tblEncPaquetes WHERE COD1_PAQ= '" + row["COD1_ART"].ToString() + "' ");
                    foreach (DataRow itemEpaq in tablaEPaq.Rows)
                    {

                        XmlElement xItemEpaq = catalogo.CreateElement("Generales_Paquete");
                        xItemEpaq.SetAttribute("articulo", itemEpaq["COD1_PAQ"].ToString());
                        xItemEpaq.SetAttribute("descripcion_paq", itemEpaq["DES1_PAQ"].ToString());
                        xItemEpaq.SetAttribute("costo_paq", itemEpaq["COS_PAQ"].ToString());
                        xItemEpaq.SetAttribute("impuesto1_paq", itemEpaq["COD_IMP"].ToString());
                        xItemEpaq.SetAttribute("impuesto2_paq", itemEpaq["IMP2_PAQ"].ToString());
                        xItemEpaq.SetAttribute("imp_exento_paq", itemEpaq["IMPTO_IMP"].ToString());
                        xItemEpaq.SetAttribute("receta_base", itemEpaq["REC_BASE"].ToString());
                        xItemEpaq.SetAttribute("es_dependiente", itemEpaq["ES_DEPEND"].ToString());
                        xItemEpaq.SetAttribute("rec_modifi", itemEpaq["REC_MODIF"].ToString());
                        xItemEpaq.SetAttribute("MIN_PREP", itemEpaq["MIN_PREP"].ToString());
                        xItemEpaq.SetAttribute("MIN_ALERTA", itemEpaq["MIN_ALERTA"].ToString());

                        xItemResta.AppendChild(xItemEpaq);

                        // Components are looked up by the article code and added as siblings of
                        // the header inside Paquetes.
                        DataTable tablaRpaq = bd.datatableBD("SELECT COD1_PAQ, CAN_ART, COD1_ART, COD_UND, PRE_ART, MODIF_OPC, MODIF_INT, MODIF_LISTA FROM tblRenPaquetes WHERE COD1_PAQ = '" + row["COD1_ART"].ToString() + "'");

                        foreach (DataRow itemRpaq in tablaRpaq.Rows)
                        {
                            XmlElement xItemRpaq = catalogo.CreateElement("Componentes_Paquete");
                            xItemRpaq.SetAttribute("paquete", itemRpaq["COD1_PAQ"].ToString());
                            xItemRpaq.SetAttribute("cantidad", itemRpaq["CAN_ART"].ToString());
                            xItemRpaq.SetAttribute("codigo_art", itemRpaq["COD1_ART"].ToString());
                            xItemRpaq.SetAttribute("unidad", itemRpaq["COD_UND"].ToString());
                            xItemRpaq.SetAttribute("precio", itemRpaq["PRE_ART"].ToString());
                            xItemRpaq.SetAttribute("modifi_opc", itemRpaq["MODIF_OPC"].ToString());
                            xItemRpaq.SetAttribute("modifi_int", itemRpaq["MODIF_INT"].ToString());
                            xItemRpaq.SetAttribute("modifi_lista", itemRpaq["MODIF_LISTA"].ToString());

                            xItemResta.AppendChild(xItemRpaq);
                        }

                        //MODIFICADORES
                        DataTable tablaMod = bd.datatableBD("SELECT COD_PAQ, COD_ART, TIPO_MOD, COSTO_ADI, LISTA, CANT_MAX, ORDEN_MOD FROM tblModificadores WHERE COD_PAQ = '" + row["COD1_ART"].ToString() + "'");

                        // The modifier element is attached before its attributes are set; the DOM
                        // keeps the reference, so the attributes still appear in the output.
                        foreach (DataRow itemMod in tablaMod.Rows)
                        {
                            XmlElement xItemMod = catalogo.CreateElement("Modificadores");

                            xItemResta.AppendChild(xItemMod);
                            xItemMod.SetAttribute("codigo_paq", itemEpaq["COD1_PAQ"].ToString());
                            xItemMod.SetAttribute("codigo_art", itemMod["COD_ART"].ToString());
                            xItemMod.SetAttribute("tipo_modificador", itemMod["TIPO_MOD"].ToString());
                            xItemMod.SetAttribute("costo_adicional", itemMod["COSTO_ADI"].ToString());
                            xItemMod.SetAttribute("lista", itemMod["LISTA"].ToString());
                            xItemMod.SetAttribute("cantidad_maxima", itemMod["CANT_MAX"].ToString());
                            xItemMod.SetAttribute("orden_mod", itemMod["ORDEN_MOD"].ToString());

                            // Interchangeable items for this package and modifier article are
                            // nested inside the modifier element.
                            DataTable tablaInt = bd.datatableBD("SELECT COD_PAQ, COD_ART, COD_INT, COS_ADI, UND_INT FROM tblIntercambiables WHERE COD_PAQ = '" + itemMod["COD_PAQ"].ToString() + "' AND COD_ART  = '" + itemMod["COD_ART"].ToString() + "'");

                            foreach (DataRow itemInt in tablaInt.Rows)
                            {

                                XmlElement xItemInt = catalogo.CreateElement("Intercambiables");
                                xItemMod.AppendChild(xItemInt);

                                xItemInt.SetAttribute("codigo_paq", itemInt["COD_PAQ"].ToString());
                                xItemInt.SetAttribute("codigo_art", itemInt["COD_ART"].ToString());
                                xItemInt.SetAttribute("codigo_int", itemInt["COD_INT"].ToString());
                                xItemInt.SetAttribute("codigo_adi", itemInt["COS_ADI"].ToString());
                                xItemInt.SetAttribute("unidad_int", itemInt["UND_INT"].ToString());
                            }

                            DataTable tablaLis = bd.datatableBD("SELECT COD_PAQ, COD_ART, COD_INT, COS_ADI, UND_INT FROM tblIntercambiables WHERE COD_PAQ = '" + itemMod["COD_PAQ"].ToString() + "' AND COD_ART  = '" + itemMod["COD_ART"].ToString() + "'");

                            foreach (DataRow itemLis in tablaLis.Rows)
                            {
                                XmlElement xItemLis = catalogo.CreateElement("listas_seleccionables");
                                xItemMod.AppendChild(xItemLis);

                                xItemLis.SetAttribute("codigo_lista", itemEpaq["COD_LISTA"].ToString());
                                xItemLis.SetAttribute("codigo_arti", itemEpaq["COD_ART"].ToString());
                                xItemLis.SetAttribute("cantidad_ing", itemEpaq["CANT_ING"].ToString());
                                xItemLis.SetAttribute("unidad_ing", itemEpaq["UND_ING"].ToString());
                            }

                            DataTable tablaMls = bd.datatableBD("SELECT COD_PAQ, COD_ART, COD_INT, COS_ADI, UND_INT FROM tblIntercambiables WHERE COD_PAQ = '" + itemMod["COD_PAQ"].ToString() + "' AND COD_ART  = '" + itemMod["COD_ART"].ToString() + "'");
                            foreach (DataRow itemMls in tablaMls.Rows)
                            {
                                XmlElement xItemMls = catalogo.CreateElement("listas_seleccnombre");
                                xItemMod.AppendChild(xItemMls);

                                xItemMls.SetAttribute("codigo_lista", itemEpaq["COD_LISTA"].ToString());
                                xItemMls.SetAttribute("nombre_lista", itemEpaq["NOM_LISTA"].ToString());
                            }
                        }
                    }
                }
                //SEGMENTABLE
                if (segmentables)
                {
                    // This query passes the article code as parameter @p0 instead of joining it
                    // into the text.
                    DataTable tablaSegmento = bd.datatableBD("SELECT COD_ART, COD_UND, COD_SEG   FROM tblSegmentables WHERE COD_ART = @p0", row["COD1_ART"].ToString());

                    foreach (DataRow rowSeg in tablaSegmento.Rows)
                    {
                        XmlElement xItemSeg = catalogo.CreateElement("Segmento");
                        xItemSeg.SetAttribute("articulo", rowSeg["COD_ART"].ToString());
                        xItemSeg.SetAttribute("unidad", rowSeg["COD_UND"].ToString());
                        xItemSeg.SetAttribute("codigo_segmento", rowSeg["COD_SEG"].ToString());

                        xItems.AppendChild(xItemSeg);
                    }
                }
                catalogo.DocumentElement.AppendChild(xItems);
            }
        }
        catch (Exception ex)
        {
            // A fresh document replaces any partial catalog, so a failure returns only the
            // message.
            catalogo = new XmlDocument();
            Mensaje = ex.Message;
            catalogo.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");
        }

        return catalogo.InnerXml;
    }

    /// <summary>
    /// Builds the export for label scales. Non-service articles of types other than 2 and 3,
    /// changed since FECHA, get a numeric scale code: the article code itself when it is shorter
    /// than six characters and numeric, or otherwise a five-digit alternate code starting with 9
    /// that is found or created. Prices come from DevuelvePrecio, and volume prices are added.
    /// Articles that have alternate codes also get one extra entry per row in
    /// tblRelArticuloBascula, assigning new codes starting with 8 as needed.
    /// </summary>
    public string CatalogoBascula(String xml)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string Mensaje = "";

        XmlDocument catalogo = new XmlDocument();
        XmlDocument datos = new XmlDocument();

        DataTable tabla = new DataTable();
        // Collects, in column "art", the articles whose scale relations are written out in the
        // second pass.
        tabla.Columns.Add("art", typeof(String));


        string FechaUltimaActualizacion = "";
        string query = "";

        PS_ControlPrecios.DevuelvePrecios DP = new DevuelvePrecios();

        datos.XmlResolver = null;
        datos.LoadXml(xml);
        XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(datos.OuterXml));
        reader.XmlResolver = null;
        // Only FECHA is read; if several ARTICULO elements appear, the last one wins.
        while (reader.Read())
        {
            if (reader.Name == "ARTICULO" && reader.NodeType == XmlNodeType.Element)
            {
                FechaUltimaActualizacion = TextoSql(reader.GetAttribute("FECHA"));
            }
        }

        // There is no try block in this method, so a database failure reaches the caller.
        DataTable articulos = bd.datatableBD("SELECT COD1_ART, DES1_ART, DES2_ART, COD_MON, PTO_MAR, COD_IMP, IMP2_ART, EXI_ACT, ARCHIVO, ART_PAQ, FEC_UCO, FEC_VEN, FEC_ING, FEC_UCP, COD_TIPO, ES_SERVICIO, COD_AIM, REST_PTOS, COD_EMPRESA, VTA_SOLOBASE, ART_CAD, UND_CFDI, EQV_IMP1, EQV_IMP2, CVE_CFDI, ES_ANTIBIOTICO, FEC_CAMBIO, IMGBIT_ART FROM tblCatArticulos WHERE ES_SERVICIO = 0 AND COD_TIPO <> 2 AND COD_TIPO <> 3 AND (FEC_ING >= '" + FechaUltimaActualizacion + "' OR FEC_UCP >= '" + FechaUltimaActualizacion + "');");

        catalogo.LoadXml("<DATOS><Mensaje>" + Mensaje + "</Mensaje></DATOS>");


        long codigo; //este valor se usa solo para castear el codigo en caso de ser mayor a 6 se evita el mismo.
        string codigo_bascula; //se guarda el codigo del producto
        foreach (DataRow row in articulos.Rows)
        {
            // Per-article reset. A code like "1234" is short and numeric and keeps its own number;
            // "1234567" or "AB12" go to the else branch and get a five-digit code starting with 9.
            codigo_bascula = "";
            codigo = 0;
            //si el codigo es menor a 6 digitos (int.max) intentar convertirlo 
            if (row["COD1_ART"].ToString().Length < 6 && long.TryParse(row["COD1_ART"].ToString(), out codigo))
            {
                //se busca si el codigo tiene codigos alternos 
                query = "SELECT * FROM tblCodArticuloExtra WHERE COD_ART='" + row["COD1_ART"].ToString() + "'";
                // Alternate codes of the article; only when some exist is the article recorded and
                // its relations made.
                DataTable codigos_alternos = bd.datatableBD(query);
                // si se encuentran alternos
                if (codigos_alternos.Rows.Count>0)
                {
                    //busca el primer codigo de 5 que sea mayor a 8000
                    int valor_bascula = devuelve8000();

                    // The article is recorded once even if none of its alternates qualifies below.
                    tabla.Rows.Add(row["COD1_ART"].ToString());
                    //por cedad recorrer todos los codigos en el toco de no ser 5 solo al primero guardado lo asigna ant tiempo esta asignacion fallaba porque solo 
                    //recorria un codigo, ahora lo detecta y lo asigna si existe o a futuro agrega varios codigos a un mismo producto.
                    foreach(DataRow item1 in codigos_alternos.Rows)
                    {
                        // Only alternates longer than six characters that parse as long, such as a
                        // 13-digit barcode, get a scale relation.
                        long extra = 0;
                        //si se puede convertir a long
                        if (item1["CODART_EXTRA"].ToString().Length>6 && long.TryParse(item1["CODART_EXTRA"].ToString(), out extra))
                        {
                            //busco en la tabla bascula si no existe
                            query = "SELECT * FROM tblRelArticuloBascula WHERE  COD_ART='" + row["COD1_ART"].ToString() + "' AND CODART_EXTRA='" + item1["CODART_EXTRA"].ToString() + "';";
                            // An existing relation for this article and barcode is kept, so
                            // repeated exports do not create duplicates.
                            DataTable relacion_bascula = bd.datatableBD(query);
                            //si no encuentra relcion existente
                            if (relacion_bascula.Rows.Count == 0)
                            {
                                //agregala
                                query = "INSERT INTO tblRelArticuloBascula (COD_ART, CODART_EXTRA, COD_BASCULA) values ('" + row["COD1_ART"].ToString() + "','" + item1["CODART_EXTRA"].ToString() + "'," + valor_bascula + ");";
                                // The next free code is computed once per article and advanced
                                // only after a successful insert, so two new barcodes for one
                                // article receive consecutive codes such as 80005 and 80006.
                                if (bd.ejecuta(query))
                                { valor_bascula++; }
                            }
                            // Ends as the last qualifying alternate and is sent as EAN13; codigo
                            // keeps the parsed article number.
                            codigo_bascula = item1["CODART_EXTRA"].ToString();
                        }
                    }
                }
            }
            else
            {
                
                // Only MySQL and MSSQL build a query; they differ only in the length function
                // name.
                string query1 = "";
                switch (clsBaseDatos.tipo)
                {
                    case "MySQL":
                        query1 = "SELECT * FROM tblCodArticuloExtra WHERE CODART_EXTRA like '9%' AND length(CODART_EXTRA) = 5 AND COD_ART = '" + row["COD1_ART"].ToString() + "';"; break;
                    case "MSSQL":
                        query1 = "SELECT * FROM tblCodArticuloExtra WHERE CODART_EXTRA like '9%' AND LEN(CODART_EXTRA) = 5 AND COD_ART = '" + row["COD1_ART"].ToString() + "';"; break;
                }

                DataTable consulta_existencia = bd.datatableBD(query1);
                if (consulta_existencia.Rows.Count > 0)
                {
                    // Rows whose code does not convert to Int32 are dropped, stepping i back after
                    // each removal.
                    for (int i = 0; i < consulta_existencia.Rows.Count; i++)
                    {
                        try
                        {
                            codigo = Convert.ToInt32(consulta_existencia.Rows[i]["CODART_EXTRA"].ToString());
                        }
                        catch
                        {
                            consulta_existencia.Rows.RemoveAt(i);
                            i--;
                        }
                    }
                    if (consulta_existencia.Rows.Count > 0)
                    {
                        // The first remaining code starting with 9 is reused; if none remains,
                        // agrega creates and stores a new one.
                        codigo = Convert.ToInt32(consulta_existencia.Rows[0]["CODART_EXTRA"].ToString());
                    }
                    else
                    {
                        codigo = agrega(row["COD1_ART"].ToString());
                    }
                }
                else
                {
                    codigo = agrega(row["COD1_ART"].ToString());
                }

                //salva lo que importa del codigo 
                long xlong;
                // A numeric article code is re-printed through long, which drops leading zeros
                // ("00123456" becomes "123456"); a non-numeric code leaves EAN13 empty.
                if(long.TryParse(row["COD1_ART"].ToString(), out xlong))
                {
                    codigo_bascula = xlong.ToString();
                }
                else
                {
                    codigo_bascula = "";
                }
            }
            
            XmlElement xItems = catalogo.CreateElement("Articulos");

            XmlElement xItem = catalogo.CreateElement("Generales_de_Articulo");

            // Either the short article number or the five-digit code chosen above.
            xItem.SetAttribute("codigo", codigo.ToString());
            xItem.SetAttribute("descripcion1", row["DES1_ART"].ToString());
            xItem.SetAttribute("descripcion2", row["DES2_ART"].ToString());
            long yLong = 0;
            // Any numeric text is accepted as EAN13; its length is not checked here.
            xItem.SetAttribute("EAN13", long.TryParse(codigo_bascula, out yLong) ? codigo_bascula : "");            
            xItems.AppendChild(xItem);

            DataTable unidad = bd.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + row["COD1_ART"].ToString() + "' AND a.EQV_UND = 1");

            // Passed by ref, so the call may change the value seen by later units of the same
            // article.
            string precio = "PUBLIC";
            foreach (DataRow itemu in unidad.Rows)
            {
                // Base-unit price with and without taxes is read from the properties right after
                // the call.
                DP.DevuelvePrecio(clsBaseDatos.cxnBD, ref precio, row["COD1_ART"].ToString(), 1m,
                           itemu["COD_UND"].ToString(), 1, 0m, false, true);
                XmlElement xItemu = catalogo.CreateElement("Unidades_Articulo");

                xItemu.SetAttribute("unidad_art", itemu["COD_UND"].ToString());
                xItemu.SetAttribute("pesa_und", itemu["PESA_UND"].ToString());
                xItemu.SetAttribute("precio_unidad", DP.PrecioSinImpuestos.ToString());
                xItemu.SetAttribute("precioimp_unidad", DP.PrecioConImpuestos.ToString());
                xItemu.SetAttribute("cod_barras", itemu["COD_BARRAS"].ToString());

                xItems.AppendChild(xItemu);
            }

            // The base unit's volume price steps are added with Code set to the same scale code as
            // the article entry.
            string unidad_base = bd.stringValor("SELECT COD_UND FROM tblUndCosPreArt WHERE COD1_ART = '" + row["COD1_ART"] + "' AND EQV_UND=1;");
            DataTable volumen = bd.datatableBD("SELECT COD1_ART, CAN_VOL, PRE_IVA FROM tblprecvolum WHERE COD1_ART= '" + row["COD1_ART"].ToString() + "' AND COD_UND='" + unidad_base + "'");
            foreach (DataRow row_volumen in volumen.Rows)
            {
                XmlElement xItemp = catalogo.CreateElement("PreciosPorVolumen");

                xItemp.SetAttribute("Code", codigo.ToString());
                xItemp.SetAttribute("Step", row_volumen["CAN_VOL"].ToString());
                xItemp.SetAttribute("Price", row_volumen["PRE_IVA"].ToString());

                xItems.AppendChild(xItemp);
            }
            catalogo.DocumentElement.AppendChild(xItems);
        }

        // Second pass: each scale relation of a recorded article becomes its own Articulos entry
        // with COD_BASCULA as code and the barcode as EAN13; prices here are the stored PRE_UND
        // and PRE_IVA, not recalculated.
        foreach (DataRow row in tabla.Rows)
        {
            query = "SELECT a.COD_ART, a.CODART_EXTRA, a.COD_BASCULA, DES1_ART, DES2_ART FROM tblrelarticulobascula as a INNER JOIN tblCatArticulos as b ON a.COD_ART = b.COD1_ART WHERE a.COD_ART = '" + row["art"].ToString() + "';";
            DataTable bascula = bd.datatableBD(query);
            DataTable unidad_bascula = bd.datatableBD("SELECT a.COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, CVE_OFR, COS_PRO, COS_REP, COS_UCO, IMPTO_IMP, COD_BARRAS, PCIO_PUNTOS, b.PESA_UND  FROM tblUndCosPreArt as a INNER JOIN tblcatunidades as b ON a.COD_UND = b.COD_UND WHERE a.COD1_ART= '" + row["art"].ToString() + "' AND a.EQV_UND = 1");

            foreach (DataRow item in bascula.Rows)
            {
                XmlElement xItems = catalogo.CreateElement("Articulos");

                XmlElement xItem = catalogo.CreateElement("Generales_de_Articulo");
                xItem.SetAttribute("codigo", item["COD_BASCULA"].ToString());
                xItem.SetAttribute("descripcion1", item["DES1_ART"].ToString());
                xItem.SetAttribute("descripcion2", item["DES2_ART"].ToString());
                xItem.SetAttribute("EAN13", item["CODART_EXTRA"].ToString());
                xItems.AppendChild(xItem);
                                
                foreach (DataRow itemu in unidad_bascula.Rows)
                {
                    XmlElement xItemu = catalogo.CreateElement("Unidades_Articulo");
                    xItemu.SetAttribute("unidad_art", itemu["COD_UND"].ToString());
                    xItemu.SetAttribute("pesa_und", itemu["PESA_UND"].ToString());
                    xItemu.SetAttribute("precio_unidad", itemu["PRE_UND"].ToString());
                    xItemu.SetAttribute("precioimp_unidad", itemu["PRE_IVA"].ToString());
                    xItemu.SetAttribute("cod_barras", itemu["COD_BARRAS"].ToString());

                    xItems.AppendChild(xItemu);
                }

                // Volume prices are repeated for each relation entry under that relation's scale
                // code.
                string unidad_base = bd.stringValor("SELECT COD_UND FROM tblUndCosPreArt WHERE COD1_ART = '" + row["art"] + "' AND EQV_UND=1;");
                DataTable volumen = bd.datatableBD("SELECT COD1_ART, CAN_VOL, PRE_IVA FROM tblprecvolum WHERE COD1_ART= '" + row["art"].ToString() + "' AND COD_UND='" + unidad_base + "'");
                foreach (DataRow row_volumen in volumen.Rows)
                {
                    XmlElement xItemp = catalogo.CreateElement("PreciosPorVolumen");

                    xItemp.SetAttribute("Code", item["COD_BASCULA"].ToString());
                    xItemp.SetAttribute("Step", row_volumen["CAN_VOL"].ToString());
                    xItemp.SetAttribute("Price", row_volumen["PRE_IVA"].ToString());

                    xItems.AppendChild(xItemp);
                }

                catalogo.DocumentElement.AppendChild(xItems);
            }
        }

        return catalogo.InnerXml;
    }

    /// <summary>
    /// Returns the next scale code to assign: the highest five-character COD_BASCULA starting with
    /// 8 plus one, or 80001 when none exists; existing 80003 and 80010 give 80011.
    /// </summary>
    private int devuelve8000()
    {
        clsBaseDatos bd = new clsBaseDatos();
        string query="";
        int valor_bascula = 0;
        switch (clsBaseDatos.tipo)
        {
            case "MySQL":
                query = "SELECT COD_BASCULA FROM tblRelArticuloBascula WHERE length(COD_BASCULA) = 5 AND COD_BASCULA like '8%';";break;
            case "MSSQL":
                query = "SELECT COD_BASCULA FROM tblRelArticuloBascula WHERE LEN(COD_BASCULA) = 5 AND COD_BASCULA like '8%';";break;
        }

        DataTable consulta_existencia = bd.datatableBD(query);
       
        for (int i = 0; i < consulta_existencia.Rows.Count; i++)
        {
            try
            {
                valor_bascula = Convert.ToInt32(consulta_existencia.Rows[i]["COD_BASCULA"].ToString());
                if (valor_bascula < 80001 && valor_bascula > 89999)
                {
                    consulta_existencia.Rows.RemoveAt(i);
                    i--;
                }

            }
            catch
            {
                // Codes that do not convert to Int32 are removed so the maximum search below can
                // convert every remaining row.
                consulta_existencia.Rows.RemoveAt(i);
                i--;
            }
        }
        
        if (consulta_existencia.Rows.Count > 0)
        {
            foreach (DataRow row in consulta_existencia.Rows)
            {
                // Keeps the largest value seen; the starting value is the last code parsed in the
                // loop above, which is one of these rows.
                if (valor_bascula <= Convert.ToInt32(row["COD_BASCULA"].ToString()))

                {
                    valor_bascula = Convert.ToInt32(row["COD_BASCULA"].ToString());
                }
            }

            valor_bascula++;
        }
        else
        {
            valor_bascula = 80001;
        }

        return valor_bascula;
    }

    /// <summary>
    /// Creates and stores a new alternate code for the article: the highest five-character code
    /// starting with 9 in tblCodArticuloExtra across all articles plus one, or 90001 when none
    /// exists. The insert's result is not checked, and the new code is returned either way.
    /// </summary>
    private int agrega(string COD1_ART)
    {
        clsBaseDatos bd = new clsBaseDatos();
        string query="";
        int valor_bascula = 0;
        switch (clsBaseDatos.tipo)
        {
            case "MySQL":
                query = "SELECT CODART_EXTRA FROM tblCodArticuloExtra WHERE length(CODART_EXTRA) = 5 AND CODART_EXTRA like '9%';";break;
            case "MSSQL":
                query = "SELECT CODART_EXTRA FROM tblCodArticuloExtra WHERE LEN(CODART_EXTRA) = 5 AND CODART_EXTRA like '9%';";break;
        }
        
        DataTable consulta_existencia = bd.datatableBD(query);
       
        for (int i = 0; i < consulta_existencia.Rows.Count; i++)
        {
            try
            {
                valor_bascula = Convert.ToInt32(consulta_existencia.Rows[i]["CODART_EXTRA"].ToString());
                if(valor_bascula<90001 && valor_bascula>99999)
                { 
                    consulta_existencia.Rows.RemoveAt(i);
                    i--;
                }

            }
            catch
            {
                // Codes that do not convert to Int32 are removed before the maximum is taken.
                consulta_existencia.Rows.RemoveAt(i);
                i--;
            }
        }

        if (consulta_existencia.Rows.Count > 0)
        {
            foreach (DataRow row in consulta_existencia.Rows)
            {
                // Keeps the largest remaining code, for example 90007 and 90012 give 90012, which
                // becomes 90013 after the increment.
                if (valor_bascula <= Convert.ToInt32(row["CODART_EXTRA"].ToString()))

                {
                    valor_bascula = Convert.ToInt32(row["CODART_EXTRA"].ToString());
                }
            }

            valor_bascula++;
        }
        else
        {
            valor_bascula = 90001;
        }



        // Sorted descending so the first row holds the highest order number for this article.
        query = "SELECT ORDEN_COD FROM  tblCodArticuloExtra WHERE COD_ART = '" + COD1_ART + "' order by ORDEN_COD desc";
        DataTable temporal = bd.datatableBD(query);
        // With no existing alternate codes the new one gets order 2; otherwise one past the
        // highest, so orders 1 and 3 give 4.
        int orden_codigo = 2;
        
        if(temporal.Rows.Count>0)
        {
            orden_codigo= Convert.ToInt32(temporal.Rows[0]["ORDEN_COD"].ToString());
            orden_codigo++;
        }

        query = "INSERT INTO tblCodArticuloExtra (COD_ART, CODART_EXTRA, ORDEN_COD) values ('" + COD1_ART+ "','"+valor_bascula+"',"+orden_codigo+");";            
        bd.ejecuta(query);

        return valor_bascula;
    }

    /// <summary>
    /// Only the exact text "1" is true; null, "0", "true" or " 1" all give false.
    /// </summary>
    private bool Convierte(string dato)
    {
        if (dato == "1")
        {
            return true;
        }
        else
        {
            return false;
        }

    }

    /// <summary>
    /// Prepares text for a quoted SQL literal: null becomes empty, single quotes are doubled, and
    /// on MySQL backslashes are doubled too, so a'b\c becomes a''b\\c there.
    /// </summary>
    private static string TextoSql(string valor)
    {
        if (valor == null)
        {
            return "";
        }
        string texto = valor;
        if (clsBaseDatos.tipo == "MySQL")
        {
            texto = texto.Replace("\\", "\\\\");
        }
        return texto.Replace("'", "''");
    }

    /// <summary>
    /// Returns the trimmed text when it parses as a plain decimal in the invariant culture, with an
    /// optional sign and a period, and the word NULL otherwise; " 12.5 " gives "12.5", while
    /// "1,000", "1e3" or null give NULL.
    /// </summary>
    private static string NumeroSql(string valor)
    {
        decimal numero;
        if (valor != null && decimal.TryParse(valor.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out numero))
        {
            return valor.Trim();
        }
        return "NULL";
    }

    /// <summary>
    /// Empty, null and a text of two double-quote characters decode to an empty string; anything
    /// else is Base64-decoded, decrypted and read as UTF-8.
    /// </summary>
    private string Base64Decode(string str)
    {
        if (str != "\"\"" && str != "" && str != null)
        {
            var data = Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(Decrypt(data));
        }
        else { return ""; }
    }

    /// <summary>
    /// Uses the same fixed key string as Encrypt, so both sides derive the same key and IV.
    /// </summary>
    private byte[] Decrypt(byte[] data)
    {
        return Decrypt(data, "REPLACE_WITH_ENCRYPTION_KEY");
    }

    /// <summary>
    /// Decrypts TripleDES data whose key is the first KeySize/8 bytes of the SHA-512 hash of the
    /// ASCII key and whose IV is hash bytes 1 to 8; any failure, such as bad padding or a wrong
    /// key, returns null.
    /// </summary>
    private byte[] Decrypt(byte[] data, string key)
    {
        SHA512Managed Hashing = new SHA512Managed();
        byte[] hash1 = null;
        CryptoStream encStream = null;
        byte[] iv = new byte[8];    //IV Vec(TripleDes)
        byte[] bin = data;          //byte of content
        int i = 0;
        int j = 0;

        try
        {
            TripleDES cipher = TripleDES.Create();

            hash1 = Hashing.ComputeHash(ASCIIEncoding.ASCII.GetBytes(key));
            Hashing.Clear();

            //creation of Init Key(chiper IV)            
            byte[] tsk = new byte[cipher.KeySize / 8];
            // With the default 192-bit TripleDES key size this copies 24 of the 64 hash bytes.
            for (i = 0; i < cipher.KeySize / 8; i++)
            {
                tsk[i] = hash1[i];
            }
            for (j = 0; j < 8; j++)
            {
                // The IV starts one byte into the hash, so it overlaps the key bytes.
                iv[j] = hash1[j + 1];
            }
            cipher.Key = tsk;
            cipher.IV = iv;

            //cipher byte(s)
            MemoryStream ms = new MemoryStream();
            encStream = new CryptoStream(ms, cipher.CreateDecryptor(), CryptoStreamMode.Write);

            encStream.Write(bin, 0, bin.Length);
            // FlushFinalBlock decrypts the last block and strips its padding; without it the
            // output would be missing its tail.
            encStream.FlushFinalBlock();
            encStream.Close();

            // MemoryStream.ToArray still returns the contents after the stream has been closed.
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Counterpart of Base64Decode: encrypts the UTF-8 text and Base64-encodes the result.
    /// </summary>
    private string Base64Encode(string str)
    {
        return Convert.ToBase64String(Encrypt(str));
    }

    ///<summary>
    ///Encrypt(3DES_EDE with IV)
    ///</summary>
    ///<param name="data">encrept data</param>
    ///<return>Byte[]  / null</return>
    private byte[] Encrypt(string data)
    {
        // UTF-8 bytes of the text with the same fixed key string as Decrypt.
        return Encrypt(System.Text.Encoding.UTF8.GetBytes(data), "REPLACE_WITH_ENCRYPTION_KEY");
    }

    /// <summary>
    /// Mirror of Decrypt with the same key and IV derivation. Padding rounds output up to whole
    /// 8-byte blocks, so 5 bytes of input give 8 bytes and 8 bytes give 16; any failure returns
    /// null.
    /// </summary>
    private byte[] Encrypt(byte[] data, string key)
    {
        SHA512Managed Hashing = new SHA512Managed();
        byte[] hash1 = null;
        CryptoStream encStream = null;
        byte[] iv = new byte[8];    //IV Vec(TripleDes)
        byte[] bin = data;          //byte of content
        int i = 0;
        int j = 0;

        try
        {
            TripleDES cipher = TripleDES.Create();

            hash1 = Hashing.ComputeHash(ASCIIEncoding.ASCII.GetBytes(key));
            Hashing.Clear();

            //creation of Init Key(chiper IV)            
            byte[] tsk = new byte[cipher.KeySize / 8];
            for (i = 0; i < cipher.KeySize / 8; i++)
            {
                tsk[i] = hash1[i];
            }
            for (j = 0; j < 8; j++)
            {
                iv[j] = hash1[j + 1];
            }
            cipher.Key = tsk;
            cipher.IV = iv;

            //cipher byte(s)
            MemoryStream ms = new MemoryStream();
            encStream = new CryptoStream(ms, cipher.CreateEncryptor(), CryptoStreamMode.Write);

            encStream.Write(bin, 0, bin.Length);
            encStream.FlushFinalBlock();
            encStream.Close();

            return ms.ToArray();
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    #region Se implementa el metodo parar recibir Alertas

    /// <summary>
    /// Takes an alert as JSON, looks up the register description and the latest RMER movement of
    /// the warehouse, and inserts a 'NO ATENDIDA' row into tblAlertasPOS. The reply is a serialized
    /// clsRespuesta with Codigo "0" on success, "1" when the insert fails, and "2" on an exception.
    /// The request, the statement and the reply are each written to files in C:\temp, overwriting
    /// earlier ones.
    /// </summary>
    public string EnvioDeAlerta(string json)
    {
        // Written before the try block and without creating the folder, so a missing C:\temp makes
        // the call throw to the caller.
        File.WriteAllText(@"C:\temp\Alertas1.txt", json);
        clsBaseDatos bd = new clsBaseDatos();
        clsRespuesta respuesta = new clsRespuesta();
        clsAlertas datos;
        string query = "";
        string valor = "";
        string caja = "";
        string UltimoSurtido ="";

        try
        {
            datos = new clsAlertas(json);
            caja = bd.stringValor("SELECT DES_CAJ FROM tblcajas WHERE COD_CAJ=" + NumeroSql(datos.Caja));

            // The two engines format the movement date differently: MySQL as year-month-day, SQL
            // Server style 110 as month-day-year.
            if (clsBaseDatos.tipo == "MySQL")
            {
                query = "SELECT DATE_FORMAT(FEC_MOV,'%Y-%m-%d') as FEC_MOV, HORA_MOV FROM tblgralalmacen WHERE CON_CEP = 'RMER' AND COD_ALM = '" + TextoSql(datos.Almacen) + "' order by FEC_MOV desc, HORA_MOV desc;";                
            }
            else
            {
                query = "SELECT convert(varchar, FEC_MOV, 110) as FEC_MOV, HORA_MOV  FROM tblgralalmacen WHERE CON_CEP = 'RMER' AND COD_ALM = '" + TextoSql(datos.Almacen) + "' order by FEC_MOV desc, HORA_MOV desc;";
            }

            DataTable temporal= bd.datatableBD(query);

            if(temporal.Rows.Count>0)
            {
                // Rows are ordered by date and time descending, so the first one is the latest
                // movement.
                UltimoSurtido = temporal.Rows[0]["FEC_MOV"].ToString() + " " + temporal.Rows[0]["HORA_MOV"].ToString();
            }
            else
            {
                // Used when the warehouse has no RMER movement at all.
                UltimoSurtido= "1900-01-01 00:00:01";
            }

            // FEC_ALERTA joins the alert's Fecha and Hora with a space; the register code goes
            // through NumeroSql and the texts through TextoSql.
            query = "INSERT INTO tblAlertasPOS (ESTATUS, COD_CAJ, DES_CAJ, FEC_ALERTA, ULT_SURTIDO, NOM_UBI, UBI_ALERTA, COD_ALM) VALUES ('NO ATENDIDA'," + NumeroSql(datos.Caja) + ",'" + TextoSql(caja) + "','" + TextoSql(datos.Fecha) + " " + TextoSql(datos.Hora) + "','" + UltimoSurtido + "','" + TextoSql(datos.Nombre_Ubicacion) + "','" + TextoSql(datos.Ubicacion) + "','" + TextoSql(datos.Almacen) + "')";
            File.WriteAllText(@"C:\temp\Alertas2.txt",query);
            if (!bd.ejecuta(query))
            {
                respuesta.Codigo = "1";
                respuesta.Mensaje = bd.mensaje;
            }
            else
            {
                respuesta.Codigo = "0";
                // On success the message is valor, which is never assigned and so stays empty.
                respuesta.Mensaje = valor;
            }
        }
        catch (Exception ex)
        {
            respuesta.Codigo = "2";
            respuesta.Mensaje = ex.Message;
        }
        
        File.WriteAllText(@"C:\temp\Alertas3.txt", JsonConvert.SerializeObject(respuesta));
        return JsonConvert.SerializeObject(respuesta);
    }

    #endregion

    /// <summary>
    /// Returns the value inside a fixed sentence, for example 5 gives "You entered: 5".
    /// </summary>
    public string GetData(int value)
    {
        return string.Format("You entered: {0}", value);
    }

    /// <summary>
    /// Appends "Suffix" to StringValue when BoolValue is true and returns the same object; a null
    /// argument throws ArgumentNullException.
    /// </summary>
    public CompositeType GetDataUsingDataContract(CompositeType composite)
    {
        if (composite == null)
        {
            throw new ArgumentNullException("composite");
        }
        if (composite.BoolValue)
        {
            composite.StringValue += "Suffix";
        }
        return composite;
    }

    /// <summary>
    /// Base64 text used as-is for the Imagen attribute whenever no article or company image is
    /// available or reading one fails.
    /// </summary>
    private string imgDefault = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR42mP4//8/AAX+Av4zEpUUAAAAAElFTkSuQmCC";
    /// <summary>
    /// Name of the current log file; empty until escribe's first call and shared by every instance.
    /// </summary>
    private static string archivo="";
}
